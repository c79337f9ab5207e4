/*
 * Tests how the agent handles requests to start a robot. How parameters are converted depends on
 * the Master version, licence requests are retried, projects are downloaded into a local cache,
 * and failed starts are reported as OnRobotException. A robot that runs reports how it ended, and
 * afterwards the agent is left idle.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Agent.Core;
using Robot.Core.EventArgs;
using Xunit;

namespace Program.Tests.AgentCore;

public class StartRequestTests
{
    /// <summary>
    /// TaskId 7 with one string parameter, "name" set to "Ann".
    /// </summary>
    private const string TaskParams = "{\"TaskId\":7,\"TaskParameters\":[{\"Name\":\"name\",\"Value\":\"Ann\",\"DataType\":\"System.String\"}]}";

    /// <summary>
    /// Version 1.14.0 turns TaskParameters into a name-to-value object, while 1.12.0 passes the
    /// text on unchanged. In both cases no licence is requested and a no-licence report is sent.
    /// </summary>
    [Theory]
    [InlineData("1.14.0", "{\"name\":\"Ann\"}")]
    [InlineData("1.12.0", TaskParams)]
    public async Task RunRobot_OnAMasterWithoutLicences_RunsNothing(string version, string robotParameters)
    {
        await using var master = await MasterStandIn.StartAsync(version);
        var agent = await master.ConnectAgentAsync();
        StartRobotEventArgs? request = null;
        agent.Connection.OnStartRobotRequest += (sender, args) => request = args;

        await master.CallAgentAsync("RunRobot", "/scripts/main.pix", "main.pix", TaskParams);

        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Contains("OnRobotNoVacantLicense No vacant license") && request is not null);
        Assert.Equal(robotParameters, request!.Parameters);
        Assert.Equal("/scripts/main.pix", request.PathToFile);
        Assert.Equal(0, master.Agent.LicenseRequests);
        await MasterStandIn.WaitForAsync(() => !agent.Connection.IsRobotRunning);
    }

    [Fact]
    public async Task RequestLicense_EndsWithNoneAfterItsRetries_WhileTheStateIsWorking()
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = await master.ConnectAgentAsync();
        // State 0 with a null taskId is idle.
        Assert.Equal("{\"state\":0,\"taskId\":null}", await master.CallAgentAsync("GetState"));

        await master.CallAgentAsync("RunRobot", "/scripts/main.pix", "main.pix", TaskParams);

        await MasterStandIn.WaitForAsync(() => master.Agent.LicenseRequests == 1);
        // While waiting for a licence the state is 1, and the taskId comes from the parameters.
        Assert.Equal("{\"state\":1,\"taskId\":7}", await master.CallAgentAsync("GetState"));
        // The thirty-second wait covers the retries. The six requests counted are the first plus
        // five retries, after which the agent reports no licence and returns to idle.
        await Task.Delay(TimeSpan.FromSeconds(30));
        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Contains("OnRobotNoVacantLicense No vacant license"));
        Assert.Equal(6, master.Agent.LicenseRequests);
        Assert.Equal("{\"state\":0,\"taskId\":null}", await master.CallAgentAsync("GetState"));
    }

    [Theory]
    [InlineData("1.42.0")]
    [InlineData("1.41.0")]
    public async Task RunRobotWithoutProjectBinary_DownloadsTheProjectIntoTheCacheOnce(string version)
    {
        await using var master = await MasterStandIn.StartAsync(version);
        var agent = await master.ConnectAgentAsync();
        StartRobotEventArgs? request = null;
        agent.Connection.OnStartRobotRequest += (sender, args) => request = args;
        // leaveOpen keeps the stream usable after the archive is disposed. The disposal writes out
        // the archive before ToArray reads it.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(archive.CreateEntry("flows/main.pix").Open()))
            entry.Write("{}");
        var project = master.Store.AddProject(zip.ToArray());

        await master.CallAgentAsync("RunRobotWithoutProjectBinary", project.Id, project.Hash, "flows/main.pix", TaskParams);
        await MasterStandIn.WaitForAsync(() => request is not null);
        string path = request!.PathToFile;
        request = null;
        // With the project gone from the store, the second start can only succeed from the local
        // cache.
        master.Store.Projects.Clear();
        await master.CallAgentAsync("RunRobotWithoutProjectBinary", project.Id, project.Hash, "flows/main.pix", TaskParams);
        await MasterStandIn.WaitForAsync(() => request is not null);

        // The project is unpacked into a folder named by its id, under the cache folder in
        // LocalApplicationData. The downloaded zip is deleted afterwards.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVVIVIOProjectCache", project.Id);
        Assert.Equal(Path.Combine(folder, "flows/main.pix"), path);
        Assert.Equal("{}", File.ReadAllText(path));
        Assert.False(File.Exists(folder + ".zip"));
        Assert.Equal(path, request!.PathToFile);
        Assert.Equal("{\"name\":\"Ann\"}", request.Parameters);
        Assert.Equal(7, request.InputParams.TaskId);
        // Deleting the cache makes a later run download the project again.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// One case is an unknown project id. The other is a RunRobot whose parameters lack
    /// TaskParameters. Both are reported as OnRobotException and leave the state at idle.
    /// </summary>
    [Theory]
    [InlineData("RunRobotWithoutProjectBinary", "unknown", "hash", "flows/main.pix", TaskParams)]
    [InlineData("RunRobot", "/scripts/main.pix", "main.pix", "{\"TaskId\":7}")]
    public async Task StartRequest_ThatCannotBeStarted_IsReportedAndLeavesTheAgentIdle(string call, params string[] arguments)
    {
        await using var master = await MasterStandIn.StartAsync("1.41.0");
        var agent = await master.ConnectAgentAsync();

        await master.CallAgentAsync(call, arguments);

        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Contains("OnRobotException"));
        Assert.False(agent.Connection.IsRobotRunning);
        Assert.Equal("{\"state\":0,\"taskId\":null}", await master.CallAgentAsync("GetState"));
    }

    /// <summary>
    /// "\"Ann\"" is a valid value, so the run finishes and reports its parameters. "null.Length"
    /// fails, so the run ends in OnRobotException.
    /// </summary>
    [Theory]
    [InlineData("\"Ann\"", "OnRobotFinished {\"ScriptParameters\":[{\"Name\":\"name\",\"Value\":\"Ann\",\"DataType\":\"System.String\"}]}")]
    [InlineData("null.Length", "OnRobotException")]
    public async Task RunRobot_BehindTheLicence_RunsTheRobotAndReportsItsEnd(string value, string report)
    {
        await using var master = await MasterStandIn.StartAsync();
        var agent = await master.ConnectAgentAsync();
        string script = RobotRun.WriteScript(new[] { RobotRun.Variable("name", "System.String", value) }, Array.Empty<object>());
        // Set by hand here, since the licence step is skipped. The run must clear it again when it
        // ends.
        agent.Connection.IsRobotRunning = true;

        await agent.RunRobotAsync(new StartRobotEventArgs { PathToFile = script, Parameters = "{}" });

        await MasterStandIn.WaitForAsync(() => master.Agent.Reports.Count == 1);
        Assert.Equal(report, master.Agent.Reports[0]);
        Assert.False(agent.Connection.IsRobotRunning);
    }
}
