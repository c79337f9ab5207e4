// Part of the Master stand-in: streams project version packages in chunks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Master;

public class ProjectHub : Hub
{
    private const int ChunkSize = 16 * 1024;

    private readonly MasterStore _store;

    public ProjectHub(MasterStore store)
    {
        _store = store;
    }

    public override Task OnConnectedAsync()
    {
        _store.Agent(Context.User.Identity.Name).IsProjectHubConnected = true;
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<byte[]> GetFileAsync(string fileId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_store.Projects.TryGetValue(fileId, out var project))
            throw new HubException($"Unknown project version file '{fileId}'");

        for (int offset = 0; offset < project.Data.Length; offset += ChunkSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return project.Data.AsSpan(offset, Math.Min(ChunkSize, project.Data.Length - offset)).ToArray();
            await Task.Yield();
        }
    }
}
