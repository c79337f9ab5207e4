using System.Collections.Generic;
using Agent.Core.Diagnostics.Models;

namespace Agent.Core.Diagnostics
{
    /// <summary>
    /// What the Master may ask of this machine for diagnosis.
    /// </summary>
    public interface IDiagnosticProvider
    {
        byte[] GetScreenshotData(float dpi);

        double GetAllocatedMemoryPercent();

        List<ProcessData> GetTopConsumingProcesses(int count);

        List<string> GetLastMessagesFromEventLog(EventProvider provider, int count);
    }
}
