using System.IO;
using System.Threading.Tasks;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.Robot;

public class RunTests
{
    private const string WithFile = "Activities.HTTP.HTTPResponsesWithFile";

    [Fact]
    public async Task RunsEveryStepAndPrintsTheVariables()
    {
        var script = WriteScript(
            new[] { Variable("url", "System.String", Literal("http://127.0.0.1:1/")), Variable("status", "System.Int32") },
            new[] { Step(WithFile, 0, new { Url = "url + \"items\"", Timeout = "2" }, new { Status = "status" }) });

        var run = await StartAsync("run", "-f", script);
        var shortened = await StartAsync("-f", script);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("{\"Name\":\"status\",\"Value\":\"417\",\"DataType\":\"System.Int32\"}", run.Output);
        Assert.Equal("http://127.0.0.1:1/", run.Variables["url"]);
        Assert.Equal(0, shortened.ExitCode);
        Assert.Equal(run.Variables, shortened.Variables);
    }
}
