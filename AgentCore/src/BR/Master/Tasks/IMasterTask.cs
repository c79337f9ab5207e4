using System.Threading;
using System.Threading.Tasks;

namespace BR.Master.Tasks
{
    public interface IMasterTask
    {
        /// <summary>
        /// Whether the Master asked the running task to stop at its next safe point.
        /// </summary>
        Task<bool> CheckSoftStopFlag(CancellationToken cancellationToken = default);
    }
}
