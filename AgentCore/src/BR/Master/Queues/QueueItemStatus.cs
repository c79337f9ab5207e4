/*
 * The states a queue element goes through, as QueueItemData.Status reports them.
 */
namespace BR.Master.Queues
{
    public enum QueueItemStatus
    {
        New,
        InProgress,
        Success,
        Failed,
        Postponed,
        Canceled,
        Draft
    }
}
