// Stand-in for the tunnel service and the owner's phone app behind it. Its console is the phone's
// screen: it prints the pairing code, and a QR string pasted on its standard input is a scan.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Obvino.Common.Client.Api;
using Obvino.Common.Crypto;
using Obvino.Common.Http;
using Obvino.Common.Proto.Crypto;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// The phone's own key, kept so that a restart still unwraps what it wrapped before.
string keyFile = app.Configuration["KeyFile"] ?? Path.Combine(AppContext.BaseDirectory, "phone.key");
if (!File.Exists(keyFile))
{
    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
}
var phoneKey = new CryptoKey { Bytes = File.ReadAllBytes(keyFile) };
string pairingCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 3);
var sessions = new ConcurrentDictionary<string, bool>(); // session id -> the phone has joined

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Phone: pairing code {pairingCode}"));
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
    {
        string id = line.Trim().Split('#')[^1];
        Console.WriteLine(sessions.TryUpdate(id, true, false) ? $"Phone: joined session {id}" : $"Phone: no open session in '{line}'");
    }
});

app.MapPost("/session", (TunnelRequest request) =>
{
    string id = Guid.NewGuid().ToString("N");
    sessions[id] = false;
    Console.WriteLine($"Tunnel: session {id} opened for domain '{request.Domain}'");
    return CommonContext.SuccessStringResponse(id);
});
app.MapPost("/joined", (TunnelRequest request) => sessions.TryGetValue(request.SessionId ?? "", out bool joined)
    ? CommonContext.SuccessStringResponse(joined.ToString())
    : CommonContext.ErrorStringResponse("The tunnel service has no such session"));
app.MapPost("/wrap", (TunnelRequest request) => AskPhone(request, associatedData => CryptoUtils.SymEncryptPaddedString(request.Data!, phoneKey, associatedData).GetBase64String()));
app.MapPost("/unwrap", (TunnelRequest request) => AskPhone(request, associatedData => CryptoUtils.SymDecryptPaddedString(SymEncryptedBytes.Create(request.Data!), phoneKey, associatedData)));

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");

HttpResponseModel<StringResponse> AskPhone(TunnelRequest request, Func<byte[], string> work)
{
    if (request.Receiver != pairingCode)
    {
        return CommonContext.ErrorStringResponse($"The phone refused: '{request.Receiver}' is not its pairing code");
    }
    if (!sessions.TryGetValue(request.SessionId ?? "", out bool joined) || !joined)
    {
        return CommonContext.ErrorStringResponse("The phone refused: it has not joined this session");
    }
    try
    {
        return CommonContext.SuccessStringResponse(work(Encoding.UTF8.GetBytes(request.AssociatedData ?? "")));
    }
    catch (CryptographicException)
    {
        return CommonContext.ErrorStringResponse("The phone refused: the key does not unwrap under this associated data");
    }
}

record TunnelRequest(string? SessionId, string? Domain, string? ApiKey, string? Receiver, string? AssociatedData, string? Data);
