namespace Activities.Queues.Enums
{
    /// <summary>
    /// Sent as the error type filter by queue searches. Business is 0 and Application is 1.
    /// </summary>
    public enum QueueItemErrorType
    {
        Business,
        Application
    }
}
