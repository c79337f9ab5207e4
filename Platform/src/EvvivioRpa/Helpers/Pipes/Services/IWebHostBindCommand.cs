using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvivioRpa.Helpers.Pipes.Services;

public interface IWebHostBindCommand
{
    /// <summary>
    /// Binds a client to the web host id before its browser starts: messages to that id then wait
    /// for that browser's own web host, up to the timeout.
    /// </summary>
    Task WaitBindClientAsync(TimeSpan timeout, string instanceId, CancellationToken cancellationToken);
}
