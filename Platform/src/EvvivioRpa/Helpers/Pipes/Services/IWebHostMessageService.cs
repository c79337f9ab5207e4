using System.Threading;
using System.Threading.Tasks;
using CodeContractor.JsonServices;

namespace EvvivioRpa.Helpers.Pipes.Services;

/// <summary>
/// Sends function JSON to the web host of the browser that the user runs, on its default pipe.
/// </summary>
public interface IWebHostMessageService
{
    string GetInstanceId();

    /// <summary>
    /// Drops the connection, so that the next message connects anew.
    /// </summary>
    void ManualReset();

    Task<JsonObject> SendMessageAndWaitAsync(string message, CancellationToken cancellationToken);

    Task<string> SendMessageAndWaitSourceAsync(string message, CancellationToken cancellationToken);
}
