using System.Collections.Generic;
using System.Threading;

namespace BR.Master.Projects
{
    public interface IProjectHub
    {
        /// <summary>
        /// Streams a project version package in chunks.
        /// </summary>
        IAsyncEnumerable<byte[]> GetFileAsync(string projectVersionFileId, CancellationToken cancellationToken);
    }
}
