/*
 * Drives a connected agent through server calls sent by MasterStandIn and checks what the agent
 * sends back. The calls covered are stop, heartbeat, screenshot and diagnostics, plus the path log
 * lines take to the Master. Each test starts its own server with `await using` and connects one
 * agent. The agent answers asynchronously, so the tests poll the shared AgentRecord through
 * WaitForAsync before they assert.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Robot.Core.EventArgs;
using Xunit;

namespace Program.Tests.AgentCore;

public class AgentCallsTests
{
    [Fact]
    public async Task StopRobot_EndsTheRobotAndReportsTheStop()
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = await master.ConnectAgentAsync();
        // The script's only variable waits sixty seconds, so the robot is still running when
        // StopRobot arrives. The run can only finish inside the ten-second wait below because of
        // the stop.
        string script = RobotRun.WriteScript(new[] { RobotRun.Variable("wait", "System.Int32", "System.Threading.Tasks.Task.Delay(60000).ContinueWith(t => 1).Result") }, Array.Empty<object>());
        var run = agent.RunRobotAsync(new StartRobotEventArgs { PathToFile = script });

        await master.CallAgentAsync("StopRobot");

        await run.WaitAsync(TimeSpan.FromSeconds(10));
        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Count > 0);
        // The pause after the first report gives any extra or duplicate report time to arrive, so
        // the exact comparison would catch it.
        await Task.Delay(200);
        Assert.Equal(new[] { "OnRobotStoped" }, master.Agent.Reports);
    }

    [Fact]
    public async Task Heartbeat_RenewsAnExpiringTokenAndSendsTheTaskId()
    {
        // Version 1.14.0 has no licences, so RunRobot below ends at once with a no-licence report.
        // The expected three issued tokens match one at connect plus one for each of the two
        // heartbeats.
        await using var master = await MasterStandIn.StartAsync("1.14.0", settings: "--Master:TokenMinutes=4");
        await master.ConnectAgentAsync();

        await master.CallAgentAsync("heartbeat");
        await MasterStandIn.WaitForAsync(() => master.Agent.Heartbeats.Count == 1);
        await master.CallAgentAsync("RunRobot", "/scripts/main.pix", "main.pix", "{\"TaskId\":9,\"TaskParameters\":[]}");
        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Count == 1);
        await master.CallAgentAsync("heartbeat");

        await MasterStandIn.WaitForAsync(() => master.Agent.Heartbeats.Count == 2);
        // The first heartbeat carries -1 because no task has been seen yet. The second carries
        // TaskId 9 from the RunRobot parameters, even though that run ended without a licence.
        Assert.Equal(new long[] { -1, 9 }, master.Agent.Heartbeats);
        Assert.Equal(3, master.Store.Tokens.Issued[MasterStandIn.MachineKey]);
    }

    [Fact]
    public async Task ScreenshotAndDiagnosticData_AreAnsweredFromThisMachine()
    {
        await using var master = await MasterStandIn.StartAsync();
        await master.ConnectAgentAsync();

        string screenshot = await master.CallAgentAsync("RequestScreenshot");
        // The reply body is a JSON string that itself holds JSON, so it is parsed twice. With the
        // argument "2` the reply lists two top processes, and with "x" the event log list comes
        // back empty.
        var diagnostic = JObject.Parse(JToken.Parse(await master.CallAgentAsync("RequestDiagnosticData", "2", "x")).Value<string>()!);

        Assert.NotNull(screenshot);
        Assert.Equal(2, diagnostic["TopConsumingProcesses"]!.Count());
        Assert.InRange(diagnostic["AllocatedMemoryPercent"]!.Value<double>(), 0.01, 100);
        Assert.Empty(diagnostic["LastMessagesFromSystemEventLog"]!);
    }

    [Fact]
    public async Task LogLines_OnAMasterWithoutBatching_AreSentOneByOne_WithTheAgentsOwnLog()
    {
        await using var master = await MasterStandIn.StartAsync("1.32.0");
        var agent = await master.ConnectAgentAsync();

        agent.Connection.SendLog(new DateTime(2026, 1, 2, 3, 4, 5), "Info", "one");

        // The expected line is the timestamp in round-trip format, then the level, then the
        // message, joined by single spaces.
        await MasterStandIn.WaitForAsync(() => master.Agent.Log.Contains("2026-01-02T03:04:05.0000000 Info one"));
        // The agent's own status-change line reaches the same log, in the same timestamp, level,
        // message layout.
        Assert.Contains(master.Agent.Log, line => line.EndsWith("Info Agent status changed to Connected"));
    }

    [Fact]
    public async Task LogLines_AreBatchedByFifty_AndSentBeforeEachReport()
    {
        await using var master = await MasterStandIn.StartAsync("1.34.0");
        var agent = await master.ConnectAgentAsync();
        // Keeps only this test's lines and cuts off the timestamp and level by splitting on " Info
        // ".
        var lines = () => master.Agent.Log.ToArray().Where(line => line.Contains(" Info line ")).Select(line => line.Split(" Info ")[1]).ToList();

        for (int i = 1; i <= 60; i++)
            agent.Connection.SendLog(DateTime.Now, "Info", $"line {i}");
        await MasterStandIn.WaitForAsync(() => lines().Count > 0);
        await Task.Delay(300);
        // Before any report is sent, at most one batch of fifty lines has reached the Master.
        Assert.InRange(lines().Count, 1, 50);
        // The report pushes out the lines still waiting first, so once it arrives all sixty lines
        // must be present, in order.
        agent.Connection.SendOnRobotStoped();

        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Count == 1);
        Assert.Equal(Enumerable.Range(1, 60).Select(i => $"line {i}"), lines());
    }
}
