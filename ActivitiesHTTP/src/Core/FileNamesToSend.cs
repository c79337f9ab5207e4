using System.Collections.Generic;

namespace Activities.HTTP.Core
{
    /// <summary>
    /// The names that the files of a request are sent under, in their order.
    /// </summary>
    public class FileNamesToSend
    {
        public List<string> FilesNames { get; set; } = new List<string>();
    }
}
