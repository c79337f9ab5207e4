namespace CodeContractor;

/// <summary>
/// The messaging host of a browser's extension: runs the function JSON it is sent and returns the
/// result as JSON.
/// </summary>
public interface INativeMessagingHost : IDisposable
{
    Task<string> ExecuteFunctionAsync(string functionJson, CancellationToken cancellationToken = default);
}
