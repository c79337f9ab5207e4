using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agent.Core.Diagnostics.Models;

namespace Agent.Core.Diagnostics
{
    /// <summary>
    /// Diagnostics of this machine. Linux has no Windows event log and the Agent runs with no
    /// screen, so those two are plain stand-ins: no event messages and an empty screenshot.
    /// </summary>
    public class DiagnosticProvider : IDiagnosticProvider
    {
        public byte[] GetScreenshotData(float dpi) => Array.Empty<byte>();

        /// <summary>
        /// The share of this machine's memory in use, from /proc/meminfo.
        /// </summary>
        public double GetAllocatedMemoryPercent()
        {
            var memory = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':'))
                .ToDictionary(pair => pair[0], pair => double.Parse(pair[1].Trim().Split(' ')[0]));

            return Math.Round(100 * (1 - memory["MemAvailable"] / memory["MemTotal"]), 2);
        }

        public List<ProcessData> GetTopConsumingProcesses(int count)
        {
            return Process.GetProcesses()
                .Select(process => new ProcessData { Id = process.Id, Name = process.ProcessName, WorkingSetBytes = process.WorkingSet64 })
                .OrderByDescending(process => process.WorkingSetBytes)
                .Take(count)
                .ToList();
        }

        public List<string> GetLastMessagesFromEventLog(EventProvider provider, int count) => new List<string>();
    }
}
