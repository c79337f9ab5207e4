using System;
using System.Threading;
using System.Threading.Tasks;

namespace BR.Master
{
    /// <summary>
    /// The link to the Master server.
    /// </summary>
    public interface IMasterConnection
    {
        /// <summary>
        /// The version the Master reported on connect; null while disconnected.
        /// </summary>
        Version MasterVersion { get; set; }

        Task<bool> ConnectAsync(CancellationToken cancellationToken = default);

        Task DisconnectAsync(bool byUser, CancellationToken cancellationToken = default);
    }
}
