/*
 * Base for the async console commands: each subclass reaches the single Program instance and its
 * shared context through it, and the default execution just returns 0.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.Threading.Tasks;
using Qrs.App.Qrs.Cli.Context;

namespace Qrs.App.Qrs.Cli.ConsoleCommands;

public class CommandBaseAsync<TSettings> : AsyncCommand<TSettings> where TSettings : CommandSettings
{
    public Program Instance => Program.ProgramInstance;
    
    public QrsCliContext Context => Program.ProgramInstance.Context;

    public override async Task<int> ExecuteAsync(CommandContext context, TSettings settings)
    {
        return 0;
    }
}
