/*
 * The filter of a queue search sent to the Master. It carries the arguments of
 * GetQueueElementsByFilters one for one.
 */
using System;
using Activities.Queues.Enums;

namespace BR.Master.Queues
{
    public class QueueItemFilterApiInputData
    {
        public string QueueName { get; set; }

        /// <summary>
        /// This is a plain int here, though the search argument is nullable with a default of 100.
        /// </summary>
        public int MaxItems { get; set; }

        /// <summary>
        /// Status names separated by commas, such as "new,failed".
        /// </summary>
        public string Statuses { get; set; }

        public DateTime? CreationStartDate { get; set; }

        public DateTime? CreationEndDate { get; set; }

        public int? Priority { get; set; }

        public string Reference { get; set; }

        public string Comment { get; set; }

        public QueueItemErrorType? ErrorType { get; set; }

        public string ErrorComment { get; set; }

        public bool? UseReferenceStartsWith { get; set; }

        public int? SkipItems { get; set; }
    }
}
