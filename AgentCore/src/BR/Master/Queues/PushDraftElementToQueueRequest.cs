namespace BR.Master.Queues
{
    /// <summary>
    /// A queue element that is kept as a draft until it is pushed for processing.
    /// </summary>
    public class PushDraftElementToQueueRequest
    {
        public string QueueName { get; set; }

        public string Data { get; set; }

        public int Priority { get; set; }

        public string Reference { get; set; }

        public string Comment { get; set; }
    }
}
