/*
 * Tests how an agent's connection to MasterStandIn opens, fails, reconnects and closes. They cover
 * the handshake that depends on the Master version: the form of the agent info and whether the
 * project hub opens. They also cover refusal of an unknown machine key, both through the library
 * and through the real Agent process. The rest cover the fallback without WebSockets, reports kept
 * while offline, and the difference between a disconnect by the user and one asked for by the
 * Master.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Agent.Core;
using BR.Master.Enum;
using Xunit;

namespace Program.Tests.AgentCore;

public class ConnectionTests
{
    /// <summary>
    /// Version 1.42.0 gets the info with "processorCount" and the project hub. Version 1.41.0 gets
    /// the same info but no hub. Version 1.20.0 gets the older info with "Computer name", and
    /// 1.10.0 gets no info at all. The last case shows a server setting can turn the hub off even
    /// on 1.42.0.
    /// </summary>
    [Theory]
    [InlineData("1.42.0", "\"processorCount\"", true)]
    [InlineData("1.41.0", "\"processorCount\"", false)]
    [InlineData("1.20.0", "\"Computer name\"", false)]
    [InlineData("1.10.0", null, false)]
    [InlineData("1.42.0", "\"processorCount\"", false, "--Master:ProjectHub=false")]
    public async Task Connect_SendsTheAgentInfoAndOpensTheProjectHubAsTheMasterAllows(string version, string? info, bool projectHub, params string[] settings)
    {
        await using var master = await MasterStandIn.StartAsync(version, settings: settings);

        var agent = await master.ConnectAgentAsync();

        Assert.Equal(ConnectionStatus.Connected, agent.Connection.Status);
        Assert.Equal(Version.Parse(version), agent.Connection.MasterVersion);
        Assert.NotNull(master.Agent.ConnectionId);
        Assert.Equal(projectHub, master.Agent.IsProjectHubConnected);
        if (info is null)
            Assert.Null(master.Agent.Info);
        else
            Assert.Contains(info, master.Agent.Info);
    }

    [Fact]
    public async Task Connect_WithAnUnknownMachineKey_IsRefused()
    {
        await using var master = await MasterStandIn.StartAsync();

        var agent = master.CreateAgent("unknown");

        // The 401 surfaces as an HttpRequestException that carries the status code. The refused
        // key leaves neither an agent record nor an issued token behind.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => agent.Connection.ConnectAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.False(master.Store.Agents.ContainsKey("unknown"));
        Assert.DoesNotContain("unknown", master.Store.Tokens.Issued.Keys);
    }

    [Fact]
    public async Task TheAgentsStart_WithAnUnknownMachineKey_LogsTheReasonAndEndsWithOne()
    {
        await using var master = await MasterStandIn.StartAsync();
        // Runs the built Agent.dll as a separate dotnet process, with both output streams
        // redirected so they can be checked.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Agent.dll"), "--master", master.Address, "--key", "unknown" })
            start.ArgumentList.Add(argument);

        using var agent = Process.Start(start)!;
        // Standard error is read at the same time as standard output, so neither pipe can fill up
        // and block the child while the other is drained.
        var error = agent.StandardError.ReadToEndAsync();
        var output = await agent.StandardOutput.ReadToEndAsync();
        await agent.WaitForExitAsync();

        Assert.Equal(1, agent.ExitCode);
        Assert.Contains("|ERROR|Agent|Cannot connect to Master: Response status code does not indicate success: 401 (Unauthorized).", output);
        Assert.DoesNotContain("Unhandled exception", output + await error);
    }

    [Fact]
    public async Task Connect_FallsBackWhenTheMasterServesNoWebSockets()
    {
        await using var master = await MasterStandIn.StartAsync(settings: "--Master:WebSockets=false");

        var agent = await master.ConnectAgentAsync();

        Assert.Equal(ConnectionStatus.Connected, agent.Connection.Status);
        Assert.True(master.Agent.IsProjectHubConnected);
    }

    [Fact]
    public async Task Reconnect_ReadsTheVersionAgainAndSendsTheReportsKeptWhileOffline()
    {
        // Binding to port 0 and stopping again yields a free port. Both servers then use that same
        // fixed URL, so the agent can reconnect to the address it already knows.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var first = await MasterStandIn.StartAsync("1.30.0", url);
        // The agent is built directly rather than through CreateAgent. Disposing the first server
        // therefore doesn't disconnect it, and it is disconnected by hand at the end.
        var agent = new AgentHost(first.Address, MasterStandIn.MachineKey, "Robot");
        await agent.Connection.ConnectAsync();

        await first.DisposeAsync();
        await MasterStandIn.WaitForAsync(() => agent.Connection.Status != ConnectionStatus.Connected);
        // This report is made while there is no connection, so it must be kept and delivered to
        // the second server.
        agent.Connection.SendOnRobotFinished("{\"kept\":1}");
        await using var second = await MasterStandIn.StartAsync("1.31.0", url);

        await MasterStandIn.WaitForAsync(() => second.Agent.Reports.Contains("OnRobotFinished {\"kept\":1}"));
        // The version is read again on reconnect: 1.31.0 now, not the 1.30.0 from the first
        // server.
        Assert.Equal(new Version(1, 31, 0), agent.Connection.MasterVersion);
        Assert.Equal(ConnectionStatus.Connected, agent.Connection.Status);
        await agent.Connection.DisconnectAsync(false);
    }

    [Fact]
    public async Task ReportsMadeBeforeConnecting_AreSentOnConnect()
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = master.CreateAgent();

        // Reports made before ConnectAsync are kept and sent in their original order once the
        // connection opens. The no-licence report carries the text "No vacant license".
        agent.Connection.SendOnRobotException();
        agent.Connection.SendOnNoVacantLicense();
        await agent.Connection.ConnectAsync();

        Assert.Equal(new[] { "OnRobotException", "OnRobotNoVacantLicense No vacant license" }, master.Agent.Reports);
    }

    [Fact]
    public async Task Disconnect_ByTheUser_IsReportedAndClearsTheVersion()
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = await master.ConnectAgentAsync();

        // Passing true marks the disconnect as done by the user. That sends
        // OnAgentDisconnectByUser and clears MasterVersion, while the server clears its
        // ConnectionId later, hence the wait.
        await agent.Connection.DisconnectAsync(true);

        Assert.Equal(new[] { "OnAgentDisconnectByUser" }, master.Agent.Reports);
        Assert.Equal(ConnectionStatus.Disconnected, agent.Connection.Status);
        Assert.Null(agent.Connection.MasterVersion);
        await MasterStandIn.WaitForAsync(() => master.Agent.ConnectionId is null);
    }

    [Fact]
    public async Task Disconnect_OnRequest_EndsTheAgent()
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = await master.ConnectAgentAsync();

        await master.CallAgentAsync("Disconnect");

        // Disconnected completes when the agent ends. Unlike a disconnect by the user, a
        // disconnect asked for by the Master sends no report.
        await agent.Disconnected.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ConnectionStatus.Disconnected, agent.Connection.Status);
        Assert.Empty(master.Agent.Reports);
    }
}
