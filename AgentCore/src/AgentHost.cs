using System;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Agent.Core.Diagnostics;
using Agent.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using Robot.Core.EventArgs;
using Splat;

namespace Agent.Core
{
    /// <summary>
    /// Joins the connection to the Master with the Robot program: each start request that gets a
    /// licence runs the Robot on the script, and its output and result go back to the Master.
    /// </summary>
    internal sealed class AgentHost
    {
        /// <summary>
        /// A Robot output line starting with this carries the end parameters after it; if several
        /// are printed, the last one wins.
        /// </summary>
        private const string EndParamsPrefix = "------End_params ";

        /// <summary>
        /// The target is removed before it is added again, so calling ForwardLogToMaster twice
        /// still forwards each line once.
        /// </summary>
        private const string MasterLogTarget = "Master";

        /// <summary>
        /// The start of the warning that a log line could not be sent, which is not forwarded.
        /// </summary>
        private const string UnsentLogWarning = "Connection: unable to send log";

        private readonly string _robotPath;

        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Disconnected from running inline on
        /// the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource _disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        private Process _robot;

        /// <summary>
        /// Set by StopRobot so that a robot killed on request reports neither finished nor
        /// exception to the Master.
        /// </summary>
        private bool _isStopRequested;

        internal AgentHost(string masterAddress, string machineKey, string robotPath)
        {
            _robotPath = robotPath;

            Locator.CurrentMutable.RegisterLazySingleton<IHttpClientService>(() => new HttpClientService());

            Connection = new AgentConnection(masterAddress, machineKey, new DiagnosticProvider(), new FileSystem());
            Connection.OnStartRobotRequest += async (sender, args) => await StartRobotAsync(args);
            Connection.OnStopRobotRequest += (sender, args) => StopRobot();
            // Run on the thread pool so the event handler returns at once.
            Connection.OnDisconnectRequest += (sender, args) => _ = Task.Run(DisconnectAsync);

            ForwardLogToMaster();
        }

        internal AgentConnection Connection { get; }

        /// <summary>
        /// Completes when the Master has asked the agent to disconnect and it has.
        /// </summary>
        internal Task Disconnected => _disconnected.Task;

        private async Task StartRobotAsync(StartRobotEventArgs args)
        {
            // A null or empty licence means none is vacant.
            string license = await Connection.RequestLicense();

            if (string.IsNullOrEmpty(license))
            {
                AgentLogger.Warning("No vacant license on the Master: the robot is not started.");
                Connection.SendOnNoVacantLicense();
                // Cleared here because RunRobotAsync, which otherwise clears it, is not called.
                Connection.IsRobotRunning = false;
                return;
            }

            await RunRobotAsync(args);
        }

        /// <summary>
        /// Runs the Robot once the licence is granted, sending each line it prints as a log line.
        /// </summary>
        internal async Task RunRobotAsync(StartRobotEventArgs args)
        {
            // Stays empty when the robot prints no end-parameters line.
            string endParams = "";
            // Reset for each run so that a stop requested for an earlier run does not hide this
            // run's result.
            _isStopRequested = false;

            var startInfo = new ProcessStartInfo(_robotPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each value as its own argument, so paths and parameters with
            // spaces need no quoting.
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add(args.PathToFile);

            if (!string.IsNullOrEmpty(args.Parameters))
            {
                startInfo.ArgumentList.Add("-p");
                startInfo.ArgumentList.Add(args.Parameters);
            }

            try
            {
                using var robot = new Process { StartInfo = startInfo };

                robot.OutputDataReceived += (sender, line) =>
                {
                    // Null data marks the end of the stream.
                    if (line.Data is null)
                        return;

                    // For example, "------End_params a=1" gives "a=1". The line is still forwarded
                    // as a log line.
                    if (line.Data.StartsWith(EndParamsPrefix))
                        endParams = line.Data.Substring(EndParamsPrefix.Length);

                    Connection.SendLog(DateTime.Now, "Info", line.Data);
                };
                robot.ErrorDataReceived += (sender, line) =>
                {
                    if (line.Data is not null)
                        Connection.SendLog(DateTime.Now, "Error", line.Data);
                };

                AgentLogger.Info($"Starting the robot: {args.PathToFile}");

                robot.Start();
                // Set only after Start, so StopRobot never kills a process that has not started.
                _robot = robot;
                // Asynchronous reading may only begin after Start.
                robot.BeginOutputReadLine();
                robot.BeginErrorReadLine();

                await robot.WaitForExitAsync();
                _robot = null;

                AgentLogger.Info($"The robot ended with exit code {robot.ExitCode}");

                // A stopped robot reports nothing, whatever its exit code.
                if (!_isStopRequested)
                {
                    if (robot.ExitCode == 0)
                        Connection.SendOnRobotFinished(endParams);
                    else
                        Connection.SendOnRobotException();
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Error($"The robot could not be run: {ex}");
                Connection.SendOnRobotException();
            }
            finally
            {
                // Cleared on every path, including a failed start.
                Connection.IsRobotRunning = false;
            }
        }

        /// <summary>
        /// Sends the Agent's own log, from Info up, to the Master as well.
        /// </summary>
        private void ForwardLogToMaster()
        {
            var configuration = LogManager.Configuration ?? new LoggingConfiguration();
            configuration.RemoveTarget(MasterLogTarget);
            // Only loggers named Agent, at levels Info to Fatal.
            configuration.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new MethodCallTarget(MasterLogTarget, (log, parameters) =>
            {
                // A failed send logs this warning. Forwarding it would cause another send, and
                // perhaps another warning.
                if (!log.FormattedMessage.StartsWith(UnsentLogWarning))
                    Connection.SendLog(log.TimeStamp, log.Level.Name, log.FormattedMessage);
            }), "Agent");
            // Assigning the configuration again makes NLog apply the new rule.
            LogManager.Configuration = configuration;
        }

        private void StopRobot()
        {
            _isStopRequested = true;

            try
            {
                // Passing true also kills the robot's child processes. Kill throws
                // InvalidOperationException when the process has already exited.
                _robot?.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // The robot has already ended.
            }
        }

        private async Task DisconnectAsync()
        {
            // The robot is stopped first, so its end is reported neither as finished nor as an
            // exception.
            StopRobot();
            await Connection.DisconnectAsync(false);
            _disconnected.TrySetResult();
        }
    }
}
