// Part of the web host stand-in (see Program.cs): the named pipes it serves and the launching
// program it watches.
using System.IO.Pipes;
using StreamJsonRpc;

namespace WebHost;

internal static class Pipes
{
    public static async Task<bool> IsServedAsync(string pipeName)
    {
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync(300);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public static async Task<string> SendAsync(string pipeName, string functionJson)
    {
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        using var rpc = JsonRpc.Attach(client);
        return await rpc.InvokeAsync<string>("ExecuteFunctionAsync", functionJson);
    }

    /// <summary>
    /// Answers every client that connects, each over its own JSON-RPC connection. A socket left
    /// by a web host that was killed is removed first.
    /// </summary>
    public static async Task ServeAsync(string pipeName, Functions functions)
    {
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        if (File.Exists(socket))
        {
            File.Delete(socket);
        }

        while (true)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync();
            JsonRpc.Attach(server, functions);
        }
    }

    /// <summary>
    /// Ends the web host when the program that launched it ends, as no one can see its browser.
    /// </summary>
    public static async Task WatchParentAsync(TaskCompletionSource ended)
    {
        var parent = ParentId();
        while (ParentId() == parent)
        {
            await Task.Delay(1000);
        }

        ended.TrySetResult();
    }

    private static string ParentId() => File.ReadAllText("/proc/self/stat").Split(") ")[1].Split(' ')[1];
}
