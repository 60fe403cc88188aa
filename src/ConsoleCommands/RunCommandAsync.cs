/*
 * Console command "run", which is also the default when no command name is given. It passes one
 * YAML file path to the shared context's run flow and returns that flow's integer result as the
 * exit code.
 */
using Spectre.Console.Cli;
using Spectre.Console;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Qrs.App.Qrs.Cli.ConsoleCommands;

public class RunCommandAsync : CommandBaseAsync<RunCommandAsync.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandArgument(0, "<file>")]
        [Description("Path to YAML file that contains qrs command definition")]
        public string File { get; init; } = default!;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        int returnCode = await Context.RunCommandAsync(settings.File);
        return returnCode;
    }
}
