/*
 * Reads and writes YAML command files, encrypts and decrypts their environment values, and
 * launches processes. InitCommandAsync generates a fresh symmetric key, prompts for blank values,
 * encrypts each one under that key, has the key wrapped after a QR code scan, and stores the
 * wrapped key back in the file. RunCommandAsync reverses this: it rebuilds the wrapped key, has it
 * unwrapped the same way, decrypts the values and starts the configured process with them as
 * environment variables. CommandKeyWrapper carries key and file between these steps, and both
 * flows connect through InitFromConfigAsync before wrapping or unwrapping.
 */
using Obvino.Common.Client.Api;
using Obvino.Common.Client.Cookie;
using Obvino.Common.Client.UI;
using Obvino.Common.Crypto;
using Obvino.Common.Http;
using Obvino.Common.Proto;
using Obvino.Common.Proto.Crypto;
using Qrs.App.Qrs.Cli.Models;
using Qrs.App.Qrs.Cli.Payload;
using Qrs.Client.Context;
using Qrs.Proto;
using Qrs.Shared.Data;
using Qrs.Tunnel.Client;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization;

namespace Qrs.App.Qrs.Cli.Context;

public class QrsCliContext : ClientContext
{
    public const string APP_NAME = "PROCESS LAUNCHER";


    public string TunnelServiceUri { get; set; }
    public string TunnelServiceDomain { get; set; }

    /// <summary>
    /// Replaced by each init or run call; Payload holds the symmetric key and QrsEnvelope holds its
    /// wrapped form for the current file.
    /// </summary>
    public CommandKeyWrapper CommandKeyWrapper { get; set; }

    /// <summary>
    /// apiKey defaults to null and is stored in the inherited ApiKey, which InitFromConfigAsync
    /// forwards to the base connection call.
    /// </summary>
    public QrsCliContext(IUserInteraction ui, string tunnelServiceDomain, string tunnelServiceUri, IAsymKeyItemProvider asymKeyItemProvider, ICookieProvider? cookieProvider, string apiKey = null) : base(APP_NAME, ui, asymKeyItemProvider, cookieProvider)
    {
        TunnelServiceDomain = tunnelServiceDomain;
        TunnelServiceUri = tunnelServiceUri;
        ApiKey = apiKey;
    }

    /// <summary>
    /// Draws a left-aligned horizontal rule titled with header; the header is parsed as Spectre
    /// markup, so callers escape literal text themselves, as Execute does.
    /// </summary>
    public void WriteHeader(string header)
    {
        AnsiConsole.Write(new Rule(header).LeftJustified());
    }

    /// <summary>
    /// The message is escaped, so brackets in exception text or process stderr print literally
    /// instead of being read as markup.
    /// </summary>
    public void WriteError(string message)
    {
        AnsiConsole.MarkupLine($"[red]ERROR[/] - {message.EscapeMarkup()}");
    }

    /// <summary>
    /// Unlike WriteError, the message is parsed as markup; null prints an empty line.
    /// </summary>
    public void WriteInfo(string message)
    {
        AnsiConsole.MarkupLine(message ?? "");
    }

    /// <summary>
    /// Plain text output with no markup parsing; null prints an empty line.
    /// </summary>
    public void WriteLine(string message)
    {
        AnsiConsole.WriteLine(message ?? "");
    }

    /// <summary>
    /// Overload without arguments: it connects using the domain, URI and API key given at
    /// construction, then prints the tunnel client's base URL, which is empty when there is no
    /// client.
    /// </summary>
    public async Task<HttpResponseModel<StringResponse>> InitFromConfigAsync()
    {
        HttpResponseModel<StringResponse> response = await base.InitFromConfigAsync(TunnelServiceDomain, TunnelServiceUri, this.ApiKey);
        WriteInfo($"Tunnel Server: {TunnelClient?.BaseUrl}");
        return response;
    }

    /// <summary>
    /// Reads the whole file and maps PascalCase YAML keys such as Title or Environment onto
    /// CommandFile properties; a missing or unreadable file throws from File.ReadAllText.
    /// </summary>
    public CommandFile? GetCommandFile(string file)
    {
        var yml = File.ReadAllText(file);
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(PascalCaseNamingConvention.Instance)
            .Build();

        return deserializer.Deserialize<CommandFile>(yml);
    }

    /// <summary>
    /// Uses the same PascalCase convention as GetCommandFile, so a saved file reads back; the
    /// target file is overwritten entirely.
    /// </summary>
    public void SaveCommandFile(CommandFile commandFile, string file)
    {
        var serializer = new SerializerBuilder()
            .WithNamingConvention(PascalCaseNamingConvention.Instance)
            .Build();

        var yml = serializer.Serialize(commandFile);
        File.WriteAllText(file, yml);
    }

    /// <summary>
    /// Encodes a wrapped key as a KeyString of type qrs holding the envelope in base64; the string
    /// overload below parses this back in RunCommandAsync.
    /// </summary>
    public string GetKeyString(QrsEnvelope wrappedKey)
    {
        KeyString keyString = new KeyString()
        {
            KeyType = "qrs",
            WrappedKey = wrappedKey.GetBase64String()
        };
        return keyString.ToQrString();
    }

    public KeyString? GetKeyString(string keyString)
    {
        return KeyString.Create(keyString);
    }

    /// <summary>
    /// Returns a task that completes with 0 when the process exits with code 0 and ends in an
    /// exception otherwise, so a failing process surfaces as an exception rather than a nonzero
    /// result.
    /// </summary>
    public Task<int> Execute(string processFile, string processArguments, Dictionary<string, string> envars)
    {
        var tcs = new TaskCompletionSource<int>();

        // UseShellExecute must stay false for the EnvironmentVariables entries to be applied, and
        // EnableRaisingEvents is what makes Exited fire.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = processFile,
                Arguments = processArguments,
                UseShellExecute = false,
                CreateNoWindow = false
            },
            EnableRaisingEvents = true
        };

        // The indexer adds or replaces, so an entry here overrides a variable of the same name
        // inherited from this process.
        foreach (var envar in envars)
        {
            process.StartInfo.EnvironmentVariables[envar.Key] = envar.Value;
        }

        // The handler completes the task and then disposes the process, so nothing may use process
        // after it exits.
        process.Exited += (sender, args) =>
        {
            if (process.ExitCode == 0)
            {
                tcs.SetResult(0);
            }
            else
            {
                tcs.SetException(new Exception($"Process '{process.StartInfo.FileName} {process.StartInfo.Arguments}' failed with exit code [{process.ExitCode}]"));
            }
            process.Dispose();
        };

        try
        {
            WriteHeader($"Executing: [blue]{$"{process.StartInfo.FileName} {process.StartInfo.Arguments}".EscapeMarkup()}[/]");
            process.Start();
        }
        catch (Exception ex)
        {
            // A start failure, such as a missing executable, is printed and ends the task in that
            // exception; Exited does not fire for a process that never started.
            WriteError(ex.ToString());
            tcs.SetException(ex);
        }

        return tcs.Task;
    }

    /// <summary>
    /// Same flow as Execute, but the whole string runs through cmd /c, so shell syntax such as
    /// pipes or &amp;&amp; is interpreted by cmd.
    /// </summary>
    public Task<int> ExecuteCmd(string cmd, Dictionary<string, string> envars)
    {
        var tcs = new TaskCompletionSource<int>();

        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = "/c " + cmd,
                UseShellExecute = false,
                CreateNoWindow = false
            },
            EnableRaisingEvents = true
        };

        foreach (var envar in envars)
        {
            process.StartInfo.EnvironmentVariables[envar.Key] = envar.Value;
        }

        process.Exited += (sender, args) =>
        {
            if (process.ExitCode == 0)
            {
                tcs.SetResult(0);
            }
            else
            {
                tcs.SetException(new Exception($"Command `{cmd}` failed with exit code `{process.ExitCode}`"));
            }
            process.Dispose();
        };

        try
        {
            WriteHeader($"Executing: [blue]{$"{process.StartInfo.FileName} {process.StartInfo.Arguments}".EscapeMarkup()}[/]");
            process.Start();
        }
        catch (Exception ex)
        {
            WriteError(ex.ToString());
            tcs.SetException(ex);
        }

        return tcs.Task;
    }


    /// <summary>
    /// Runs the command under bash -c with output captured; both streams are read while the process
    /// runs and written once it has exited.
    /// </summary>
    public Task<int> ExecuteBash(string cmd, Dictionary<string, string> envars)
    {
        var tcs = new TaskCompletionSource<int>();

        // Escape any double quotes and enclose the command in double quotes
        cmd = cmd.Replace("\"", "\\\"");

        // Quotes in cmd were escaped above, so for echo "hi" the arguments become -c "echo \"hi\""
        // and bash receives the command as one argument.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "bash",
                Arguments = $"-c \"{cmd}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };

        foreach (var envar in envars)
        {
            process.StartInfo.EnvironmentVariables[envar.Key] = envar.Value;
        }

        Task<string> stdErrorTask = null, stdOutputTask = null;
        process.Exited += (sender, args) =>
        {
            // Blocks until both streams reach their end, then prints stderr through WriteError and
            // stdout after it, skipping output that is blank.
            string stdError = stdErrorTask.Result;
            string stdOutput = stdOutputTask.Result;

            if (!string.IsNullOrWhiteSpace(stdError))
            {
                WriteError(stdError);
            }
            if (!string.IsNullOrWhiteSpace(stdOutput))
            {
                WriteLine(stdOutput);
            }

            if (process.ExitCode == 0)
            {
                tcs.SetResult(0);
            }
            else
            {
                // The message shows cmd after quote escaping, because cmd was reassigned before
                // the process was built.
                tcs.SetException(new Exception($"Command `{cmd}` failed with exit code `{process.ExitCode}`"));
            }

            process.Dispose();
        };

        try
        {
            process.Start();
            // Both pipes are read concurrently from the start, so the child does not stall on a
            // full pipe buffer that nothing is draining.
            stdErrorTask = process.StandardError.ReadToEndAsync();
            stdOutputTask = process.StandardOutput.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            WriteError(ex.ToString());
            tcs.SetException(ex);
        }

        return tcs.Task;
    }



    /// <summary>
    /// Example: two items, Port with Value 8080 and a blank Token. Token is prompted for and
    /// encrypted, Port keeps its plain value, and encryptedItems ends at 1, so the key is wrapped
    /// and the file saved.
    /// </summary>
    public async Task<int> InitCommandAsync(string? ymlFile)
    {
        WriteHeader($"Starting [blue]init[/] command on [blue]{ymlFile}[/]");

        // A null or missing path throws here; this method does not catch it.
        CommandFile cf = GetCommandFile(ymlFile);
        CommandKeyWrapper = new CommandKeyWrapper(this, cf);
        // Each init creates a fresh random key, so re-running init re-encrypts every blank value
        // under a new key and replaces the stored Key.
        CommandKeyWrapper.Payload = CryptoUtils.GetRandomSymKey();

        WriteHeader($"[red]Please provide values for {cf.Environment.Count} environment variables defined in your YML file[/]");

        int encryptedItems = 0;
        foreach (var item in cf.Environment)
        {
            // Only blank or whitespace Value entries are secret; a non-blank Value stays as plain
            // text in the file and its EncryptedValue is cleared.
            if (string.IsNullOrWhiteSpace(item.Value))
            {
                bool done = false;
                string value = null;
                while (!done)
                {
                    // An empty answer returns the empty default and is accepted, so an empty
                    // string gets encrypted.
                    value = AnsiConsole.Ask<string>($"Value for [green]{item.Name}[/]? ", string.Empty);
                    // An answer such as load-from-file: token.txt reads that file's full text as
                    // the value; a path that doesn't exist prompts again.
                    string prefix = "load-from-file:";
                    if (value.StartsWith(prefix))
                    {
                        // Whitespace after the prefix is trimmed, so load-from-file:  a.txt and
                        // load-from-file:a.txt name the same file.
                        string fqfn = value.Substring(prefix.Length).Trim();
                        if (File.Exists(fqfn))
                        {
                            value = File.ReadAllText(fqfn);
                            done = true;
                        }
                        else
                        {
                            AnsiConsole.MarkupLine($"File path [red]'{fqfn}'[/] does not exist, or you do not have permissions to read it. Please provide another value");
                        }
                    }
                    else
                    {
                        done = true;
                    }
                }

                // The variable name's UTF-8 bytes are bound as associated data, so RunCommandAsync
                // must decrypt with the same name the value was encrypted under.
                var associatedData = CommandKeyWrapper.GetAssociatedDataForEnvarItem(item.Name);
                var encryptedValue = CryptoUtils.SymEncryptPaddedString(value, CommandKeyWrapper.Payload, associatedData);
                // Stored as base64 text so it fits in YAML; RunCommandAsync turns it back into
                // SymEncryptedBytes.
                item.EncryptedValue = encryptedValue.GetBase64String();
                encryptedItems++;

            }
            else
            {
                AnsiConsole.MarkupLine($"Value for [green]{item.Name}[/]: {item.Value.EscapeMarkup()}");
                item.EncryptedValue = null;
            }
        }

        // With nothing to encrypt, the file is left untouched and no connection or QR scan
        // happens.
        if (encryptedItems == 0)
        {
            WriteInfo($"Found no environment variables to encrypt. No changes has been done to the [blue]{ymlFile}[/] file");
            return 0;
        }

        // Get tunnel client.
        HttpResponseModel<StringResponse> connectResponse = await this.InitFromConfigAsync();
        // A connection error returns exit code 1 before any QR code is shown, leaving the file
        // unchanged.
        if (connectResponse.IsError())
        {
            WriteError(connectResponse.Message);
            return 1;
        }

        WriteHeader("[red]Scan below QR code with QRS app[/]");
        // Wraps the random key held in Payload through a scan with the QRS app; after success the
        // wrapped form is read from QrsEnvelope below.
        ResponseModel wrapResponse = await this.WrapNewPayload(CommandKeyWrapper);
        if (!wrapResponse.IsSuccess())
        {
            WriteError(wrapResponse.Message);
            return 1;
        }

        cf.Key = GetKeyString(CommandKeyWrapper.QrsEnvelope);

        // Overwrites the source YAML with the ciphertexts and Key; values typed at the prompts
        // exist only as local variables and are never written in plain form.
        SaveCommandFile(cf, ymlFile);

        WriteHeader($"[green]SUCCESS[/] - [blue]init[/] command on [blue]{ymlFile}[/] has been completed");
        WriteLine("Press any key to exit ...");
        // Waits for a key press before returning, so the console stays open.
        Console.ReadKey();
        return 0;
    }


    /// <summary>
    /// Expects a file prepared by init: Key must hold a KeyString, and every blank Value must have
    /// an EncryptedValue.
    /// </summary>
    public async Task<int> RunCommandAsync(string? ymlFile)
    {
        WriteHeader($"Starting [blue]run[/] command on [blue]{ymlFile}[/]");

        CommandFile cf = GetCommandFile(ymlFile);

        CommandKeyWrapper = new CommandKeyWrapper(this, cf);

        // Rebuilds the wrapped key from the stored Key string; the symmetric key itself is only
        // available after UnwrapPayload succeeds.
        CommandKeyWrapper.QrsEnvelope = QrsEnvelope.Create(GetKeyString(cf.Key).WrappedKey);

        // Get tunnel client.
        HttpResponseModel<StringResponse> connectResponse = await this.InitFromConfigAsync();
        if (connectResponse.IsError())
        {
            WriteError(connectResponse.Message);
            return 1;
        }

        WriteHeader("[red]Scan below QR code with QRS app[/]");
        // On success, CommandKeyWrapper.Payload holds the key the loop below decrypts with.
        ResponseModel responseModel = await this.UnwrapPayload(CommandKeyWrapper);

        if (responseModel.IsError())
        {
            WriteError(responseModel.Message);
            return 1;
        }

        var envars = new Dictionary<string, string>();
        // A blank Value means encrypted, while a non-blank Value is passed through as it is;
        // Dictionary.Add throws if a Name repeats.
        foreach (var item in cf.Environment)
        {
            if (string.IsNullOrWhiteSpace(item.Value))
            {
                var encryptedValue = SymEncryptedBytes.Create(item.EncryptedValue);
                var associatedData = CommandKeyWrapper.GetAssociatedDataForEnvarItem(item.Name);
                var value = CryptoUtils.SymDecryptPaddedString(encryptedValue, CommandKeyWrapper.Payload, associatedData);
                envars.Add(item.Name, value);
            }
            else
            {
                envars.Add(item.Name, item.Value);
            }
        }


        // Execute the command
        AnsiConsole.Clear();
        // Execute is awaited until the process ends; a nonzero exit makes it throw, so the
        // exception leaves this method and the SUCCESS header is skipped.
        WriteHeader($"Starting your Process: [blue]{cf.ProcessFile.EscapeMarkup()}[/] [green]{cf.ProcessArguments.EscapeMarkup()}[/]");

        // Waits for as long as the process runs.
        await Execute(cf.ProcessFile, cf.ProcessArguments, envars);

        WriteHeader($"[green]SUCCESS[/] - [blue]run[/] command on [blue]{ymlFile}[/] has been executed");
        return 0;
    }
}
