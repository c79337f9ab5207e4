using System;
using System.Collections.Generic;
using System.Data;
using Activities.Queues.Enums;

namespace BR.Master.Queues
{
    /// <summary>
    /// A queue element with all that the Master keeps of it. InputData, OutputData and Table come
    /// as JSON text; their Deserialized counterparts are filled on the agent.
    /// </summary>
    public class QueueItemData
    {
        public int Id { get; set; }

        public string QueueName { get; set; }

        public string Data { get; set; }

        public int Priority { get; set; }

        public string Reference { get; set; }

        public string Comment { get; set; }

        public QueueItemStatus Status { get; set; }

        public QueueItemErrorType? ErrorType { get; set; }

        public string ErrorComment { get; set; }

        public string ErrorDetails { get; set; }

        public string InputData { get; set; }

        public string OutputData { get; set; }

        public string Table { get; set; }

        public int? SlaTotal { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime? DeadlineDate { get; set; }

        public DateTime? LastRetryTime { get; set; }

        public DateTime? PostponeDate { get; set; }

        public DateTime? ProcessStartTime { get; set; }

        public DateTime? ProcessEndTime { get; set; }

        public Dictionary<string, object> InputDataDeserialized { get; set; }

        public Dictionary<string, object> OutputDataDeserialized { get; set; }

        public DataTable TableDeserialized { get; set; }
    }
}
