/*
 * Runs MasterServer in the test process with fixed arguments. It exposes the server's store and
 * the one agent record under MachineKey, and calls into the agent over HTTP. Agents made here are
 * tracked, so disposal disconnects each of them before the server stops. Replies arrive
 * asynchronously, so tests poll with WaitForAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Agent.Core;
using Master;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Program.Tests.AgentCore;

/// <summary>
/// The Master stand-in on 127.0.0.1, and agents made as the Agent's start makes them.
/// </summary>
internal sealed class MasterStandIn : IAsyncDisposable
{
    public const string MachineKey = "agent-1";

    private readonly WebApplication _app;

    private readonly List<AgentHost> _agents = new();

    private MasterStandIn(WebApplication app)
    {
        _app = app;
    }

    /// <summary>
    /// Urls only holds the real port once StartAsync has run. The trailing slash lets request paths
    /// be appended directly.
    /// </summary>
    public string Address => _app.Urls.Single() + "/";

    public MasterStore Store => _app.Services.GetRequiredService<MasterStore>();

    public AgentRecord Agent => Store.Agent(MachineKey);

    /// <summary>
    /// Starts the stand-in reporting the version given, on a free port or the address given.
    /// </summary>
    public static async Task<MasterStandIn> StartAsync(string version = "1.42.0", string url = "http://127.0.0.1:0", params string[] settings)
    {
        // The extra settings come after the fixed arguments. Warning-level logging keeps test
        // output short.
        var app = MasterServer.Create(new[]
        {
            "--urls", url, $"--Master:Version={version}", $"--Master:MachineKeys={MachineKey}", "--Logging:LogLevel:Default=Warning"
        }.Concat(settings).ToArray());
        await app.StartAsync();
        return new MasterStandIn(app);
    }

    public AgentHost CreateAgent(string machineKey = MachineKey)
    {
        // The robot path points into the test output folder.
        var agent = new AgentHost(Address, machineKey, Path.Combine(AppContext.BaseDirectory, "Robot"));
        _agents.Add(agent);
        return agent;
    }

    public async Task<AgentHost> ConnectAgentAsync()
    {
        var agent = CreateAgent();
        await agent.Connection.ConnectAsync();
        return agent;
    }

    /// <summary>
    /// Sends a server call to the agent through the stand-in, as a person would.
    /// </summary>
    public async Task<string> CallAgentAsync(string method, params object[] arguments)
    {
        using var client = new HttpClient();
        // Posts to agents/{key}/{method} with the arguments as a JSON array. The raw body is
        // returned for the test to parse.
        var response = await client.PostAsJsonAsync($"{Address}agents/{MachineKey}/{method}", arguments);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls up to 300 times at 50 ms, about fifteen seconds, then asserts once more, so a
        // condition that never holds fails the test instead of hanging it.
        for (int i = 0; i < 300 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // False means the disconnect is not reported as done by the user.
        foreach (var agent in _agents)
            await agent.Connection.DisconnectAsync(false);
        await _app.DisposeAsync();
    }
}
