using System.Threading;
using System.Threading.Tasks;
using CodeContractor.JsonServices;

namespace EvvivioRpa.Helpers.Pipes.Services;

/// <summary>
/// Sends function JSON to the web host of a browser instance, named by its web host id, and
/// returns the host's reply.
/// </summary>
public interface IWebHostInstanceMessageService
{
    /// <summary>
    /// The start page of the browser's extension; a launch opens it with the launch command after
    /// a '#'.
    /// </summary>
    string DefaultSpinner { get; }

    Task<JsonObject> SendMessageAndWaitAsync(string message, string instanceId, CancellationToken cancellationToken);

    Task<string> SendMessageAndWaitSourceAsync(string message, string instanceId, CancellationToken cancellationToken);

    Task CloseConnectionAsync(string instanceId);
}
