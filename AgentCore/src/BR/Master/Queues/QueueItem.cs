namespace BR.Master.Queues
{
    /// <summary>
    /// A queue element as the older Master API gives it: its id and data.
    /// </summary>
    public class QueueItem
    {
        public int Key { get; set; }

        public string Value { get; set; }
    }
}
