using System.Collections.Concurrent;
using System.IO.Pipes;
using Activities.Web.Core.Rpc;
using CodeContractor;
using CodeContractor.JsonServices;
using EvvivioRpa.Helpers.Pipes.Services.Exceptions;
using StreamJsonRpc;
using Web.Core.Browsers.Chromium;

namespace EvvivioRpa.Helpers.Pipes.Services;

/// <summary>
/// Speaks to web hosts over named pipes: a NamedPipeClientStream is connected to the pipe named by
/// the web host id, and each message is run by the host's ExecuteFunctionAsync through JSON-RPC.
/// A web host id that was not bound before its browser started, such as one made to attach to an
/// open tab, is served by its own pipe when there is one and otherwise by the default pipe of the
/// user's browser.
/// </summary>
public sealed class WebHostMessageService : IWebHostInstanceMessageService, IWebHostMessageService, IWebHostBindCommand
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<string, Task<INativeMessagingHost>> _hosts = new();

    public string DefaultSpinner => "spinner";

    public Task WaitBindClientAsync(TimeSpan timeout, string instanceId, CancellationToken cancellationToken)
    {
        _hosts[instanceId] = ConnectAsync(instanceId, instanceId, timeout);
        return Task.CompletedTask;
    }

    public async Task<JsonObject> SendMessageAndWaitAsync(string message, string instanceId, CancellationToken cancellationToken)
    {
        return JsonObject.Parse(await SendMessageAndWaitSourceAsync(message, instanceId, cancellationToken));
    }

    public async Task<string> SendMessageAndWaitSourceAsync(string message, string instanceId, CancellationToken cancellationToken)
    {
        var connection = _hosts.GetOrAdd(instanceId, id => ConnectAsync(id, null, ConnectTimeout));
        INativeMessagingHost host;
        try
        {
            host = await connection.WaitAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _hosts.TryRemove(new KeyValuePair<string, Task<INativeMessagingHost>>(instanceId, connection));
            throw new WebHostConnectException($"The web host '{instanceId}' is not available.", ex);
        }

        try
        {
            return await host.ExecuteFunctionAsync(message, cancellationToken);
        }
        catch (Exception ex) when (ex is ConnectionLostException or ObjectDisposedException)
        {
            _hosts.TryRemove(new KeyValuePair<string, Task<INativeMessagingHost>>(instanceId, connection));
            throw new WebHostConnectException($"The web host '{instanceId}' closed the connection.", ex);
        }
    }

    public Task CloseConnectionAsync(string instanceId)
    {
        if (_hosts.TryRemove(instanceId, out var connection) && connection.IsCompletedSuccessfully)
        {
            connection.Result.Dispose();
        }

        return Task.CompletedTask;
    }

    public string GetInstanceId() => ChromiumBrowser.DefaultPipeName;

    public void ManualReset() => CloseConnectionAsync(GetInstanceId());

    public Task<JsonObject> SendMessageAndWaitAsync(string message, CancellationToken cancellationToken)
        => SendMessageAndWaitAsync(message, GetInstanceId(), cancellationToken);

    public Task<string> SendMessageAndWaitSourceAsync(string message, CancellationToken cancellationToken)
        => SendMessageAndWaitSourceAsync(message, GetInstanceId(), cancellationToken);

    /// <summary>
    /// A bound id waits for its own pipe only. Any other first looks for its own pipe, then for
    /// the default one, then waits for its own.
    /// </summary>
    private static async Task<INativeMessagingHost> ConnectAsync(string instanceId, string? boundId, TimeSpan timeout)
    {
        var stream = boundId is null
            ? await TryConnectAsync(instanceId, ProbeTimeout) ?? await TryConnectAsync(ChromiumBrowser.DefaultPipeName, ProbeTimeout)
            : null;
        stream ??= await TryConnectAsync(instanceId, timeout) ?? throw new TimeoutException($"No web host serves the pipe '{instanceId}'.");
        return new JsonRpcNativeMessagingHost(JsonRpc.Attach(stream));
    }

    private static async Task<Stream?> TryConnectAsync(string pipeName, TimeSpan timeout)
    {
        var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await stream.ConnectAsync((int)timeout.TotalMilliseconds);
            return stream;
        }
        catch (TimeoutException)
        {
            await stream.DisposeAsync();
            return null;
        }
    }
}
