/*
 * Groups log lines that are sent together when the Master supports LogBatching.
 */
using System.Collections.Generic;

namespace Agent.Core.LogModels
{
    public class LogsBatch
    {
        public List<LogMessage> LogMessages { get; set; }
    }
}
