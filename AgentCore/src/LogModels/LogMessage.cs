/*
 * One log line with its time, level and text, for sending to the Master.
 */
using System;

namespace Agent.Core.LogModels
{
    public class LogMessage
    {
        public DateTime Date { get; set; }

        public string Level { get; set; }

        public string Message { get; set; }
    }
}
