/*
 * Console entry point and the console implementation of IUserInteraction. Main reads optional
 * settings, creates the app folder and the file-based key and cookie providers, and builds one
 * QrsCliContext stored on the static ProgramInstance. It then hands args to a Spectre.Console.Cli
 * app with init and run commands and exits with the result. The context receives this Program as
 * its ui, so its QR code, message and pairing prompt requests are rendered here as console text.
 */
using Microsoft.Extensions.Configuration;
using Obvino.Common.Client.Api;
using Obvino.Common.Client.Cookie;
using Obvino.Common.Client.UI;
using Obvino.Common.Crypto;
using Obvino.Common.Data;
using Obvino.Common.Http;
using Obvino.Common.Proto.Crypto;
using Qrs.App.Qrs.Cli.ConsoleCommands;
using Qrs.App.Qrs.Cli.Context;
using Qrs.App.Qrs.Cli.Models;
using Qrs.App.Qrs.Cli.Payload;
using Qrs.Client.Context;
using Qrs.Proto;
using Qrs.Shared.Data;
using Qrs.Tunnel.Client;
using QRCoder;
using Spectre.Console.Cli;
using Spectre.Console;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System;
using System.IO;
using System.Threading.Tasks;


namespace Qrs.App.Qrs.Cli
{
    public class Program : IUserInteraction
    {
        public const string ENVIRONMENT_NAME = "prod";
        /// <summary>
        /// Set in Main before the command app runs; CommandBaseAsync reads Context through it, so
        /// commands depend on this assignment.
        /// </summary>
        public static Program ProgramInstance { get; set; } = default!;
        private IConfigurationRoot Configuration { get; set; } = default!;
        public QrsCliContext Context { get; set; } = default!;

        /// <summary>
        /// Documents/QrsProcessLauncher/prod in the user's profile; cookies and public keys share
        /// this single folder.
        /// </summary>
        public string AppRootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QrsProcessLauncher", ENVIRONMENT_NAME);
        public string CookieFolderPath => AppRootPath;
        public string PublicKeyFolderPath => AppRootPath;

        public static void Main(string[] args)
        {
            ConfigurationBuilder builder = new();
            // appsettings.json is optional and is not reloaded; when it is absent the domain and
            // API key are null, and the URI falls back to a built-in default.
            builder.AddJsonFile("appsettings.json", true, false);

            ProgramInstance = new Program();
            ProgramInstance.Configuration = builder.Build();
            string tunnelServiceUri = ProgramInstance.Configuration["Settings:TunnelServiceUri"] ?? "https://tunnel.example/qrs-tunnel-api/";
            string tunnelServiceDomain = ProgramInstance.Configuration["Settings:TunnelServiceDomain"];
            string apiKey = ProgramInstance.Configuration["Settings:ApiKey"];

            // Created up front so the folder given to the key and cookie providers exists.
            Directory.CreateDirectory(ProgramInstance.AppRootPath);

            FileAsymKeyItemProvider asymKeyItemProvider = new(ProgramInstance.PublicKeyFolderPath);
            FileCookieProvider cookieProvider = new(ProgramInstance.CookieFolderPath);

            ProgramInstance.Context = new QrsCliContext(ui: ProgramInstance, tunnelServiceDomain: tunnelServiceDomain, tunnelServiceUri: tunnelServiceUri, asymKeyItemProvider, cookieProvider, apiKey: apiKey);

            // RunCommandAsync is the default command, so a file argument given without a command
            // name runs it.
            var app = new CommandApp<RunCommandAsync>();
            app.Configure(config =>
            {
                config.AddCommand<InitCommandAsync>("init");
                config.AddCommand<RunCommandAsync>("run");
            });

            var exitCode = app.Run(args);

            // Ends the process through Environment.Exit with the command's return value as the
            // exit code.
            ProgramInstance.Exit(exitCode);
        }


        #region >--------------------------Window popups--------------------------<

        public void ConsoleWriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public void ConsoleWrite(string message)
        {
            Console.Write(message);
        }

        public void Exit(int exitCode = 0)
        {
            Environment.Exit(exitCode);
        }

        #region >---------QR code---------<

        /// <summary>
        /// Hiding clears the whole console, which also removes the printed QR code.
        /// </summary>
        void IUserInteraction.HideQrCodeWindow(string? sessionId)
        {
            Invoked_HideQrCodeWindow(sessionId);
        }

        void IUserInteraction.ShowQrCodeWindow(string sessionId, string qrString)
        {
            Invoked_ShowQrCodeWindow(sessionId, qrString);
        }

        /// <summary>
        /// Runs synchronously and returns a task that has already completed.
        /// </summary>
        async Task IUserInteraction.ShowQrCodeWindowAsync(string sessionId, string qrString)
        {
            Invoked_ShowQrCodeWindow(sessionId, qrString);
        }

        #endregion

        #region >---------Messages--------<

        void IUserInteraction.ShowError(string message)
        {
            Invoked_ShowMessage(message, isError: true);
        }

        void IUserInteraction.ShowMessage(string message)
        {
            Invoked_ShowMessage(message, isError: false);
        }

        #endregion

        #endregion

        #region >--------------------Internal methods-----------------------<

        /// <summary>
        /// Prefixes ERROR: or Message: and writes through Console, without markup parsing.
        /// </summary>
        public void Invoked_ShowMessage(string message, bool isError)
        {
            ConsoleWriteLine((isError ? "ERROR: " : "Message: ") + message);
        }


        /// <summary>
        /// Prints the raw QR string first, then an ASCII-art QR code with error correction level L
        /// and quiet zones drawn, for scanning straight off the terminal.
        /// </summary>
        public void Invoked_ShowQrCodeWindow(string sessionId, string qrString)
        {
            ConsoleWriteLine(qrString ?? "");
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrString, QRCodeGenerator.ECCLevel.L);
            AsciiQRCode qrCode = new AsciiQRCode(qrCodeData);
            string qrCodeAsAsciiArt = qrCode.GetGraphicSmall(drawQuietZones: true);
            ConsoleWriteLine(qrCodeAsAsciiArt);
        }



        public void Invoked_HideQrCodeWindow(string? sessionId)
        {
            AnsiConsole.Clear();
        }

        #endregion

        /// <summary>
        /// Only prints a trace line; no window is opened.
        /// </summary>
        void IUserInteraction.ShowMessageWindow(string title)
        {
            ConsoleWriteLine("ShowMessageWindow()");
        }

        void IUserInteraction.HideMessageWindow()
        {
            ConsoleWriteLine("HideMessageWindow()");
        }

        /// <summary>
        /// Clears the screen and prompts for the phone's pairing code. A blank answer returns an
        /// error response; any other answer is returned as it is inside a success response.
        /// </summary>
        async Task<HttpResponseModel<StringResponse>> IUserInteraction.GetUserInputAsync(string inputContext)
        {
            AnsiConsole.Clear();
            ConsoleWriteLine(" ");
            ConsoleWriteLine(" ");
            ConsoleWriteLine(" ");
            Context.WriteHeader("[red]PAIRING with your mobile phone[/]");

            string? receiverAddress = AnsiConsole.Ask<string?>("Enter the [green]Pairing Code[/] displayed by your phone (3 characters, or empty to cancel): ", string.Empty);

            if (string.IsNullOrWhiteSpace(receiverAddress))
            {
                return CommonContext.ErrorStringResponse("Pairing has been cancelled (by user entering an empty Pairing Code)");
            }

            return CommonContext.SuccessStringResponse(receiverAddress);
        }

        /// <summary>
        /// Every call throws ApplicationException naming both arguments, so the flows used by this
        /// console app must not call it.
        /// </summary>
        void IUserInteraction.SetDescription(string title, string description)
        {
            throw new ApplicationException($"Unexpected call to UI.SetDescription(title='{title}', description='{description}')");
        }

        void IUserInteraction.SetTunnelServiceUri(string tunnelServiceUri)
        {
            ConsoleWriteLine("Connecting via this tunnel service: " + tunnelServiceUri);
        }
    }
}
