/*
 * Reads the command line, starts an agent host, and keeps the process alive until the Master ends
 * the session or the user presses Ctrl+C. A failed connect returns exit code 1. Both other paths
 * return 0.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using Agent.Logging;
using McMaster.Extensions.CommandLineUtils;
using NLog;

namespace Agent.Core
{
    /// <summary>
    /// The Agent: connects to the Master and runs the Robot on its requests until the Master asks
    /// it to disconnect, or the user stops it with Ctrl+C.
    /// </summary>
    [Command("Agent", Description = "Connect to the Master and run robots on its requests.")]
    internal class Program
    {
        /// <summary>
        /// Required makes the parser reject a run without this option before OnExecuteAsync runs.
        /// </summary>
        [Option(CommandOptionType.SingleValue, Template = "-m|--master", Description = "The Master's address, such as http://127.0.0.1:5000/"), Required]
        internal string MasterAddress { get; set; }

        [Option(CommandOptionType.SingleValue, Template = "-k|--key", Description = "The machine key that the Master knows this agent by."), Required]
        internal string MachineKey { get; set; }

        [Option(CommandOptionType.SingleValue, Template = "-r|--robot", Description = "The Robot program; by default the one beside the Agent.")]
        internal string RobotPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Robot");

        private static Task<int> Main(string[] args) => CommandLineApplication.ExecuteAsync<Program>(args);

        internal async Task<int> OnExecuteAsync()
        {
            // Console logging at Info and above is set up first, so that the connect failure below
            // can be logged.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole());

            var agent = new AgentHost(MasterAddress, MachineKey, RobotPath);

            var stoppedByUser = new TaskCompletionSource();
            Console.CancelKeyPress += (sender, args) =>
            {
                // Setting Cancel to true stops Ctrl+C from ending the process at once, so the code
                // below can still tell the Master the agent is leaving.
                args.Cancel = true;
                stoppedByUser.TrySetResult();
            };

            try
            {
                await agent.Connection.ConnectAsync();
            }
            catch (Exception ex)
            {
                AgentLogger.Error($"Cannot connect to Master: {ex.Message}");
                return 1;
            }

            // Whichever task finishes first decides the path. When the Master has already
            // disconnected, no further call is made.
            await Task.WhenAny(agent.Disconnected, stoppedByUser.Task);

            // Only a user stop arrives here with Disconnected unfinished, so DisconnectAsync is
            // told byUser is true.
            if (!agent.Disconnected.IsCompleted)
            {
                await agent.Connection.DisconnectAsync(true);
            }

            return 0;
        }
    }
}
