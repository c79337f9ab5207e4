/*
 * A diagnostic report for the Master: memory use, the largest processes, and recent messages from
 * the system and application event logs.
 */
using System.Collections.Generic;

namespace Agent.Core.Diagnostics.Models
{
    public class DiagnosticData
    {
        public double AllocatedMemoryPercent { get; set; }

        public List<ProcessData> TopConsumingProcesses { get; set; }

        public List<string> LastMessagesFromSystemEventLog { get; set; }

        public List<string> LastMessagesFromApplicationEventLog { get; set; }
    }
}
