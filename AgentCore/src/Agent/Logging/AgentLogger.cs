using NLog;

namespace Agent.Logging
{
    /// <summary>
    /// The Agent's own log, written through NLog.
    /// </summary>
    public static class AgentLogger
    {
        /// <summary>
        /// Every method writes to the NLog logger named Agent, so the NLog rules for that name
        /// decide where messages go.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("Agent");

        public static void Trace(string message) => _logger.Trace(message);

        public static void Debug(string message) => _logger.Debug(message);

        public static void Info(string message) => _logger.Info(message);

        public static void Warning(string message) => _logger.Warn(message);

        public static void Error(string message) => _logger.Error(message);
    }
}
