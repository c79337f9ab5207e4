/*
 * One process and its working set, as GetTopConsumingProcesses ranks them.
 */
namespace Agent.Core.Diagnostics.Models
{
    public class ProcessData
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public long WorkingSetBytes { get; set; }
    }
}
