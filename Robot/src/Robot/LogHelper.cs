/*
 * Replaces the global NLog configuration with a console target and a file target at the given
 * path. Both targets use the same layout and receive every level from every logger. The path may
 * contain NLog layout tokens.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Robot;

internal static class LogHelper
{
    internal static void ConfigureLog(string filePath)
    {
        LoggingConfiguration config = new();
        var consoleTarget = new ConsoleTarget("Console")
        {
            Layout = "${longdate} ${level} ${message}  ${exception}",
        };
        config.AddTarget(consoleTarget);

        var fileTarget = new FileTarget("File")
        {
            FileName = filePath,
            Layout = "${longdate} ${level} ${message}  ${exception}",
        };
        config.AddTarget(fileTarget);

        config.AddRuleForAllLevels(consoleTarget, "*");
        config.AddRuleForAllLevels(fileTarget, "*");
        LogManager.Configuration = config;
    }
}
