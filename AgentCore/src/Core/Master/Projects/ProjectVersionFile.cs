namespace Core.Master.Projects
{
    /// <summary>
    /// A project version package as the Master's HTTP download gives it: a zip archive.
    /// </summary>
    public class ProjectVersionFile
    {
        public string Id { get; set; }

        public string Hash { get; set; }

        public byte[] Data { get; set; }
    }
}
