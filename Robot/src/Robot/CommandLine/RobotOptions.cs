/*
 * Root command that only shows help and returns exit code 1 when no subcommand is given.
 */
using McMaster.Extensions.CommandLineUtils;

namespace Robot.CommandLine;

[Subcommand(typeof(RunOptions))]
internal sealed class RobotOptions
{
    internal int OnExecuteAsync(CommandLineApplication app)
    {
        app.ShowHelp();
        return 1;
    }
}
