using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace BR.Master.IDP
{
    public interface IMasterIDP
    {
        /// <summary>
        /// Sends a file to an IDP process and returns the id of its result.
        /// </summary>
        Task<string> SendToIDPProcessAsync(string processName, IFormFile file, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the result of an IDP process by the id that SendToIDPProcessAsync gave.
        /// </summary>
        Task<string> GetFromIDPProcessAsync(string id, CancellationToken cancellationToken);

        Task<string> RecognizeByTemplateAsync(string templateName, IFormFile file, CancellationToken cancellationToken = default);
    }
}
