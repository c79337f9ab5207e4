/*
 * The body of a push request, with the arguments of PushElementToQueueAsync. Here InputData and
 * Table are strings, not a dictionary and a DataTable.
 */
using System;

namespace BR.Master.Queues
{
    public class QueueItemPushApiInputData
    {
        public string QueueName { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// Has no default here, while the push call defaults it to 1.
        /// </summary>
        public int Priority { get; set; }

        public DateTime? PostponeDate { get; set; }

        public DateTime? DeadlineDate { get; set; }

        public string Comment { get; set; }

        public string Reference { get; set; }

        public bool IsReferenceUnique { get; set; }

        public string InputData { get; set; }

        public string Table { get; set; }

        public int? SlaTotal { get; set; }
    }
}
