/*
 * Console command "init" that takes one YAML file path argument and hands it to the shared
 * context's init flow. That flow's integer result becomes the process exit code: 0 on success or
 * when nothing needed encrypting, 1 on failure.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Qrs.App.Qrs.Cli.ConsoleCommands;

public class InitCommandAsync : CommandBaseAsync<InitCommandAsync.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandArgument(0, "<file>")]
        [Description("Path to YAML file that contains qrs command definition")]
        public string File { get; init; } = default!;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        int returnCode = await Context.InitCommandAsync(settings.File);
        return returnCode;
    }
}
