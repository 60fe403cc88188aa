/*
 * Tests the CLI's init and run jobs end to end against a real TunnelService process. The
 * constructor starts that service on a free loopback port with its key in a temporary folder,
 * reads the pairing code it prints, and builds the context whose UI is a Program. WithPhone queues
 * prompt answers, runs a job and, once a QR string shows up on Console.Out, writes it to the
 * service's standard input, which counts as the phone joining. Most tests write a process.yml with
 * WriteFile and, where they need encrypted values, run InitAsync on it first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Obvino.Common.Client.Cookie;
using Obvino.Common.Data;
using Qrs.App.Qrs.Cli.ConsoleCommands;
using Qrs.App.Qrs.Cli.Context;
using Spectre.Console;
using Spectre.Console.Cli;
using Spectre.Console.Testing;
using Xunit;

namespace Qrs.App.Qrs.Cli.Tests;

/// <summary>
/// The jobs as Main joins them: a Program as the UI of a QrsCliContext, prompts answered through a
/// TestConsole, and the stand-in tunnel service and phone started on a free loopback port.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Holds process.yml, secret.txt, the service's phone.key and the env.txt that the started
    /// process writes; Dispose deletes it all.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("qrs-tests").FullName;
    private readonly StringWriter output = new();
    /// <summary>
    /// Interactive, so Spectre prompts read the answers pushed in WithPhone; console.Output is
    /// where the tests look for messages.
    /// </summary>
    private readonly TestConsole console = new TestConsole().Interactive();
    private readonly Process phone;
    private readonly string pairingCode;
    private readonly QrsCliContext context;

    public JobTests()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the service can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string service = Path.Combine(AppContext.BaseDirectory, "TunnelService.dll");
        phone = Process.Start(new ProcessStartInfo("dotnet", $"\"{service}\" --urls http://127.0.0.1:{port} --KeyFile \"{folder}/phone.key\"") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        string line;
        // The service prints this line from ApplicationStarted, so once it is read the service is
        // listening.
        while (!(line = phone.StandardOutput.ReadLine()!).StartsWith("Phone: pairing code "))
        {
        }
        // The service makes a three-character code, so the last three characters of the line are
        // the code.
        pairingCode = line[^3..];

        AnsiConsole.Console = console;
        // Plain Console writes, where the QR string appears, go to output instead of the terminal.
        Console.SetOut(output);
        var program = new Program();
        context = new QrsCliContext(program, "tests", $"http://127.0.0.1:{port}/", new FileAsymKeyItemProvider(folder), new FileCookieProvider(folder), "test-api-key");
        program.Context = context;
        Program.ProgramInstance = program;
    }

    public void Dispose()
    {
        phone.Kill();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// SECRET and FROM_FILE both get secretValues: left blank, init has to ask for them; "set"
    /// leaves nothing to encrypt.
    /// </summary>
    private string WriteFile(string title, string secretValues = "")
    {
        string file = Path.Combine(folder, "process.yml");
        File.WriteAllText(file, $"""
            Title: {title}
            ProcessFile: sh
            ProcessArguments: -c "sleep 21; printenv > {folder}/env.txt" [launcher]
            Environment:
              - Name: PLAIN
                Value: visible
              - Name: SECRET
                Value: {secretValues}
              - Name: FROM_FILE
                Value: {secretValues}
            """);
        return file;
    }

    /// <summary>Starts the job and, once it shows the QR code, pastes that QR string into the phone.</summary>
    private async Task<int> WithPhone(Func<Task<int>> job, params string[] answers)
    {
        // Queued before the job starts, so the prompts take them in this order.
        foreach (string answer in answers)
        {
            console.Input.PushTextWithEnter(answer);
        }
        lock (Console.Out)
        {
            // Cleared so that a QR string from an earlier job in the same test is not matched
            // again.
            output.GetStringBuilder().Clear();
        }

        Task<int> task = job();
        string qrString = "";
        // Stops when a QR string shows up, or when the job ends without one, as when it fails or
        // has nothing to encrypt; then nothing is sent to the phone.
        while (!task.IsCompleted && qrString == "")
        {
            await Task.Delay(100);
            lock (Console.Out)
            {
                qrString = Regex.Match(output.ToString(), @"http://\S+#\w+").Value;
            }
        }
        if (qrString != "")
        {
            phone.StandardInput.WriteLine(qrString);
        }
        return await task;
    }

    /// <summary>
    /// Answers: a typed SECRET, a missing file that is reported and asked again, an existing file
    /// whose text becomes FROM_FILE, then the pairing code.
    /// </summary>
    private async Task InitAsync(string file)
    {
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "read-from-file");
        // Console.ReadKey at the end of init throws where input is redirected, after the file is saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WithPhone(() => context.InitCommandAsync(file),
            "typed-secret", $"load-from-file:{folder}/missing.txt", $"load-from-file:{folder}/secret.txt", pairingCode));
    }

    /// <summary>
    /// Init must write the key and two encrypted values, keep plain values and leave no typed
    /// secret in the file.
    /// </summary>
    [Fact]
    public async Task InitEncryptsTheBlankValuesAndRunStartsTheProcessWithAllOfThem()
    {
        string file = WriteFile("My service");
        await InitAsync(file);

        string saved = File.ReadAllText(file);
        Assert.Contains("Key: qrs:", saved);
        Assert.Equal(2, Regex.Matches(saved, @"EncryptedValue: \S+").Count);
        Assert.Contains("Value: visible", saved);
        Assert.DoesNotContain("typed-secret", saved);
        Assert.Contains("missing.txt' does not exist", console.Output);

        // The bare file argument runs the default command, as in Main.
        Assert.Equal(0, await WithPhone(() => new CommandApp<RunCommandAsync>().RunAsync([file]), pairingCode));
        string environment = File.ReadAllText(Path.Combine(folder, "env.txt"));
        Assert.Contains("PLAIN=visible\n", environment);
        Assert.Contains("SECRET=typed-secret\n", environment);
        Assert.Contains("FROM_FILE=read-from-file\n", environment);
    }

    [Fact]
    public async Task ExecuteBashTakesMoreOutputThanAPipeHoldsAndShowsErrorTextAsItIs()
    {
        // yes and head emit 100000 bytes of "[x]\n", 4 bytes a line, so 25000 lines are expected;
        // the brackets would be Spectre markup, so they must show up literally.
        Task<int> task = context.ExecuteBash("yes '[x]' | head -c 100000; echo '[failed]' >&2", new());

        // If the job hangs, WaitAsync throws a TimeoutException after ten seconds.
        Assert.Equal(0, await task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("[failed]", console.Output);
        Assert.Equal(100000 / 4, Regex.Matches(console.Output, @"\[x\]").Count);
    }

    /// <summary>
    /// An empty code ends pairing in the client; a wrong code reaches the service, which refuses
    /// it.
    /// </summary>
    [Theory]
    [InlineData("", "Pairing has been cancelled")]
    [InlineData("ZZZ", "is not its pairing code")]
    public async Task InitWithoutTheRightPairingCodeFailsAndLeavesTheFileUnchanged(string answer, string message)
    {
        string file = WriteFile("My service");
        string before = File.ReadAllText(file);

        Assert.Equal(1, await WithPhone(() => context.InitCommandAsync(file), "typed-secret", "other", answer));

        Assert.Contains(message, console.Output);
        Assert.Equal(before, File.ReadAllText(file));
    }

    [Fact]
    public async Task RunIsRefusedAfterTheTitleWasEdited()
    {
        string file = WriteFile("My service");
        await InitAsync(file);
        // Only the title changes, yet the phone's unwrap fails, so the title is part of what the
        // key is bound to.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Title: My service", "Title: Other service"));

        Assert.Equal(1, await WithPhone(() => context.RunCommandAsync(file), pairingCode));
        Assert.Contains("does not unwrap", console.Output);
        // No env.txt means the process was never started.
        Assert.False(File.Exists(Path.Combine(folder, "env.txt")));
    }

    [Fact]
    public async Task InitWithNothingToEncryptReturnsWithoutConnecting()
    {
        string file = WriteFile("Plain", "set");
        string before = File.ReadAllText(file);

        Assert.Equal(0, await context.InitCommandAsync(file));
        // Nothing blank to encrypt, so init returns 0 without opening a session and the file stays
        // as it was.
        Assert.DoesNotContain("Connecting via", output.ToString());
        Assert.Equal(before, File.ReadAllText(file));
    }
}
