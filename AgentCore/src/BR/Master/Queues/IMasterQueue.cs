/*
 * Queue operations the Agent asks of the Master: pushing elements, taking the next one, and
 * searching. After that, each element it took is settled by confirming, cancelling, postponing it
 * or changing its comment. A call that returns an element gives it as a pair: the older
 * id-and-data form and the full record. It returns null when there is nothing to give back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Activities.Queues.Enums;

namespace BR.Master.Queues
{
    public interface IMasterQueue
    {
        /// <summary>
        /// Only queueName and data must be given. The other arguments fill the matching fields of
        /// the pushed element, and the nulls and false leave them unset.
        /// </summary>
        Task<KeyValuePair<QueueItem, QueueItemData>?> PushElementToQueueAsync(
            string queueName,
            string data,
            int priority = 1,
            DateTime? postponeDate = null,
            DateTime? deadlineDate = null,
            string comment = null,
            string reference = null,
            bool isReferenceUnique = false,
            Dictionary<string, object> inputData = null,
            System.Data.DataTable table = null,
            int? slaTotal = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Pushes an element built from a PushDraftElementToQueueRequest, which carries only name,
        /// data, priority, reference and comment.
        /// </summary>
        Task<KeyValuePair<QueueItem, QueueItemData>?> PushDraftElementToQueueAsync(
            PushDraftElementToQueueRequest pushDraftElementToQueueRequest,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the next element of the queue for processing; null when there is none.
        /// </summary>
        Task<KeyValuePair<QueueItem, QueueItemData>?> GetElementFromQueueAsync(
            string queueName,
            string reference,
            int? priority,
            string comment,
            bool useReferenceStartsWith,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Called with only a queue name, this asks for at most 100 elements in status new. To
        /// search several statuses, pass their names joined by commas in statuses.
        /// </summary>
        Task<List<QueueItemData>> GetQueueElementsByFilters(
            string queueName,
            int? maxItems = 100,
            string statuses = "new",
            DateTime? creationStartDate = null,
            DateTime? creationEndDate = null,
            int? priority = null,
            string reference = null,
            string comment = null,
            QueueItemErrorType? errorType = null,
            string errorComment = null,
            bool? useReferenceStartsWith = false,
            int? skipItems = null,
            CancellationToken cancellation = default);

        /// <summary>
        /// Takes the element id as a number, while the settling calls below take it as text.
        /// </summary>
        Task<QueueItemStatus?> GetQueueItemStatusAsync(int itemId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Settles an element that was taken. isSuccess tells success from failure, and the error
        /// arguments and outputData go with it to the Master.
        /// </summary>
        Task ConfirmElementOfQueueAsync(string itemId, bool isSuccess, string errorComment, int? errorType, string errorDetails, Dictionary<string, object> outputData, CancellationToken cancellationToken = default);

        Task CancelElementOfQueueAsync(string itemId, string comment, CancellationToken cancellationToken = default);

        Task PostponeQueueItemAsync(string itemId, DateTime postponeDate, int? priority = null, CancellationToken cancellationToken = default);

        Task SetCommentForQueueItemAsync(string itemId, string comment, CancellationToken cancellationToken = default);
    }
}
