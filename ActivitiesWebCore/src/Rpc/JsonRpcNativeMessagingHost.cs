using CodeContractor;
using StreamJsonRpc;

namespace Activities.Web.Core.Rpc;

/// <summary>
/// Implements <see cref="INativeMessagingHost"/> using the JsonRpc framework provided via <see href="https://microsoft.github.io/vs-streamjsonrpc/"/> <br/>
/// The client sends json strings for executing functions in host <br/>
/// The host returns json string as the result of each function executed <br/>
/// Any exception happened in the host is wrapped as a json string
/// </summary>
public sealed class JsonRpcNativeMessagingHost : INativeMessagingHost
{
    // Each instance of this host type has their own JsonRpc instance
    private readonly JsonRpc _jsonRpc;
    private bool _disposed;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="jsonRpc"></param>
    public JsonRpcNativeMessagingHost(JsonRpc jsonRpc)
    {
        _jsonRpc = jsonRpc;
    }

    /// <inheritdoc/>
    public Task<string> ExecuteFunctionAsync(string functionJson, CancellationToken cancellationToken = default)
    {
        // An empty or null request is rejected before any call is made; a call after Dispose
        // throws instead of reaching a disposed JsonRpc.
        ArgumentException.ThrowIfNullOrEmpty(functionJson);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The purpose is to make sure it won't pass the json argument in array format to the invoked method
        return _jsonRpc.InvokeWithCancellationAsync<string>(nameof(ExecuteFunctionAsync), Wrap(functionJson), cancellationToken);
    }

    /// <summary>
    /// Dispose the client
    /// </summary>
    public void Dispose()
    {
        // Dispose may be called more than once; only the first call disposes the JsonRpc.
        if (_disposed)
        {
            return;
        }

        // The JsonRpc is owned by this host and is disposed with it, so the caller must not
        // dispose it separately.
        _jsonRpc.Dispose();

        _disposed = true;
    }

    // The purpose is to make sure it won't pass a single object argument in array format to the invoked method
    private static object[] Wrap(params object[] values) => values;
}
