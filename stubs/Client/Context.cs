// Stand-in for the client library that the program was written against: the context that reaches
// the owner's phone through the tunnel service, and the payload wrapper that it sends there.
using System.Net.Http.Json;
using System.Text.Json;
using Obvino.Common.Client.Api;
using Obvino.Common.Client.Cookie;
using Obvino.Common.Client.UI;
using Obvino.Common.Crypto;
using Obvino.Common.Http;
using Obvino.Common.Proto;
using Obvino.Common.Proto.Crypto;
using Qrs.Proto;
using Qrs.Tunnel.Client;

namespace Qrs.Tunnel.Client
{
    /// <summary>Posts JSON requests to the tunnel service; one it can't reach is an error response.</summary>
    public class TunnelClient(string baseUrl)
    {
        private readonly HttpClient httpClient = new() { BaseAddress = new Uri(baseUrl) };

        public string BaseUrl { get; } = baseUrl;

        public async Task<HttpResponseModel<StringResponse>> PostAsync(string path, object request)
        {
            try
            {
                using HttpResponseMessage response = await httpClient.PostAsJsonAsync(path, request);
                return await response.Content.ReadFromJsonAsync<HttpResponseModel<StringResponse>>() ?? CommonContext.ErrorStringResponse($"Empty answer from the tunnel service at {BaseUrl}");
            }
            catch (HttpRequestException ex)
            {
                return CommonContext.ErrorStringResponse($"The tunnel service at {BaseUrl} can't be reached: {ex.Message}");
            }
        }
    }
}

namespace Qrs.Client.Context
{
    /// <summary>A payload that the phone wraps or unwraps, bound to what the subclass names.</summary>
    public abstract class Wrapper<T>(string appName)
    {
        public string AppName { get; } = appName;
        public T Payload { get; set; } = default!;
        public QrsEnvelope QrsEnvelope { get; set; } = default!;

        public abstract int GetImmutableTopLevelKey();

        public abstract string GetPayloadType();

        public abstract AssociatedData2 GetAssociatedData2();

        /// <summary>The associated data that the phone binds the wrapped payload to.</summary>
        public string GetAssociatedData() => JsonSerializer.Serialize(new { AppName, PayloadType = GetPayloadType(), TopLevelKey = GetImmutableTopLevelKey(), AssociatedData = GetAssociatedData2() });
    }

    public class ClientContext : CommonContext
    {
        private readonly IUserInteraction ui;
        private string? sessionId;

        /// <summary>The key and cookie providers are not used by this stand-in.</summary>
        public ClientContext(string appName, IUserInteraction ui, IAsymKeyItemProvider asymKeyItemProvider, ICookieProvider? cookieProvider)
        {
            AppName = appName;
            this.ui = ui;
        }

        public string AppName { get; }
        public string? ApiKey { get; set; }
        public TunnelClient? TunnelClient { get; private set; }

        /// <summary>Opens a session on the tunnel service; the answer carries the session id.</summary>
        public async Task<HttpResponseModel<StringResponse>> InitFromConfigAsync(string domain, string uri, string apiKey)
        {
            ui.SetTunnelServiceUri(uri);
            TunnelClient = new TunnelClient(uri);
            HttpResponseModel<StringResponse> response = await TunnelClient.PostAsync("session", new { Domain = domain, ApiKey = apiKey });
            sessionId = response.IsSuccess() ? response.Data?.Value : null;
            return response;
        }

        public async Task<ResponseModel> WrapNewPayload<T>(Wrapper<T> wrapper)
        {
            HttpResponseModel<StringResponse> response = await AskPhoneAsync("wrap", wrapper.GetAssociatedData(), JsonSerializer.Serialize(wrapper.Payload));
            if (response.IsSuccess())
            {
                wrapper.QrsEnvelope = QrsEnvelope.Create(response.Data!.Value);
            }
            return response;
        }

        public async Task<ResponseModel> UnwrapPayload<T>(Wrapper<T> wrapper)
        {
            HttpResponseModel<StringResponse> response = await AskPhoneAsync("unwrap", wrapper.GetAssociatedData(), wrapper.QrsEnvelope.GetBase64String());
            if (response.IsSuccess())
            {
                wrapper.Payload = JsonSerializer.Deserialize<T>(response.Data!.Value)!;
            }
            return response;
        }

        /// <summary>
        /// Shows the QR code, waits until the phone has scanned it and joined the session, asks the
        /// pairing code and sends the request to the phone with that code as its receiver.
        /// </summary>
        private async Task<HttpResponseModel<StringResponse>> AskPhoneAsync(string action, string associatedData, string data)
        {
            if (TunnelClient == null || sessionId == null)
            {
                return ErrorStringResponse("There is no open session with the tunnel service");
            }

            await ui.ShowQrCodeWindowAsync(sessionId, $"{TunnelClient.BaseUrl}#{sessionId}");
            HttpResponseModel<StringResponse> joined;
            while ((joined = await TunnelClient.PostAsync("joined", new { SessionId = sessionId })).IsSuccess() && joined.Data?.Value != bool.TrueString)
            {
                await Task.Delay(500);
            }
            if (joined.IsError())
            {
                return joined;
            }
            ui.HideQrCodeWindow(sessionId);

            HttpResponseModel<StringResponse> pairingCode = await ui.GetUserInputAsync("Pairing Code");
            if (pairingCode.IsError())
            {
                return pairingCode;
            }
            return await TunnelClient.PostAsync(action, new { SessionId = sessionId, Receiver = pairingCode.Data!.Value, AssociatedData = associatedData, Data = data });
        }
    }
}
