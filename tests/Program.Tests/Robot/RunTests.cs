/*
 * Runs the robot's entry point in this process against JSON scripts written to temporary folders,
 * then checks exit codes, captured output, the End_params variable values and log files. Each test
 * builds variables and steps with the RobotRun helpers, writes them with WriteScript and calls
 * StartAsync with command-line arguments. Coder's namespaces and context, and environment
 * variables, belong to the whole process, so tests that change them reset them. The assembly turns
 * off test parallelization so these runs never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BR;
using Newtonsoft.Json;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.Robot;

public class RunTests
{
    /// <summary>
    /// Activity name for every step in this class except the one with an unknown activity; each of
    /// those steps passes option 0.
    /// </summary>
    private const string WithFile = "Activities.HTTP.HTTPResponsesWithFile";
    /// <summary>
    /// Step inputs are C# expressions, so this value holds the address already wrapped in quotes,
    /// the same text Literal would produce.
    /// </summary>
    private const string Unreachable = "\"http://127.0.0.1:1/\"";

    [Fact]
    public async Task RunsEveryStepAndPrintsTheVariables()
    {
        // The url variable starts as a quoted literal. The step's Url input is the expression url
        // + "items", which the engine evaluates. Its Status output is written back into the status
        // variable.
        var script = WriteScript(
            new[] { Variable("url", "System.String", Literal("http://127.0.0.1:1/")), Variable("status", "System.Int32") },
            new[] { Step(WithFile, 0, new { Url = "url + \"items\"" }, new { Status = "status" }) });

        // The same script runs once with the "run" verb and once without it. The last assertion
        // requires both forms to leave identical variable values.
        var run = await StartAsync("run", "-f", script);
        var shortened = await StartAsync("-f", script);

        Assert.Equal(0, run.ExitCode);
        // End_params reports every value as a string, so the Int32 status shows up as "417".
        Assert.Contains("{\"Name\":\"status\",\"Value\":\"417\",\"DataType\":\"System.Int32\"}", run.Output);
        Assert.Equal("http://127.0.0.1:1/", run.Variables["url"]);
        Assert.Equal(0, shortened.ExitCode);
        Assert.Equal(run.Variables, shortened.Variables);
    }

    [Fact]
    public async Task AnActivityThatThrowsEndsTheRunWithExitCode6AndItsMessage()
    {
        // Url is the quoted text "no url", which is not a URI. The activity's failure is expected
        // to end the run with exit code 6 and its message on standard error.
        var script = WriteScript(Array.Empty<object>(), new[] { Step(WithFile, 0, new { Url = Literal("no url") }) });

        var run = await StartAsync("-f", script);

        Assert.Equal(6, run.ExitCode);
        Assert.StartsWith("Invalid URI", run.Error);
    }

    [Fact]
    public async Task AFaultOfTheEngineEndsTheRunWithExitCode5()
    {
        // Three kinds of failure are expected to give exit code 5: an activity name that does not
        // exist (with a null option), a variable type that cannot be resolved, and an initial
        // value "1 +" that does not compile.
        var unknownActivity = WriteScript(Array.Empty<object>(), new[] { Step("Activities.HTTP.Missing", null, new { }) });
        var unknownType = WriteScript(new[] { Variable("value", "No.Such.Type") }, Array.Empty<object>());
        var notCompiling = WriteScript(new[] { Variable("count", "System.Int32", "1 +") }, Array.Empty<object>());

        Assert.Equal(5, (await StartAsync("-f", unknownActivity)).ExitCode);
        Assert.Equal(5, (await StartAsync("-f", unknownType)).ExitCode);
        Assert.Equal(5, (await StartAsync("-f", notCompiling)).ExitCode);
    }

    [Fact]
    public async Task AScriptFileThatDoesNotExistIsRefused()
    {
        // The path points into the temp folder but is never created. Only a non-zero exit code is
        // required, and the message may appear on either stream.
        var run = await StartAsync("-f", Path.Combine(Path.GetTempPath(), "missing.pix"));

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("missing.pix' does not exist", run.Output + run.Error);
    }

    [Fact]
    public async Task ParametersSetTheMatchingVariables()
    {
        // The list type uses the CLR's generic type name with a backtick. The parameters leave
        // "other" out, so it should keep its initial value "kept".
        var script = WriteScript(
            new[]
            {
                Variable("name", "System.String", Literal("Bob")),
                Variable("count", "System.Int32"),
                Variable("ids", "System.Collections.Generic.List`1[System.Int32]"),
                Variable("other", "System.String", Literal("kept")),
            },
            Array.Empty<object>());

        var run = await StartAsync("-f", script, "-p", "{\"name\":\"Ann\",\"count\":3,\"ids\":[1,2]}");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("Ann", run.Variables["name"]);
        // Variables holds text, so the number 3 from the parameters is read back as "3". Value
        // reads the live object from Coder.Context instead.
        Assert.Equal("3", run.Variables["count"]);
        Assert.Equal(new List<int> { 1, 2 }, Value("ids"));
        Assert.Equal("kept", run.Variables["other"]);
        // Malformed parameter JSON does not produce an exit code. The JsonReaderException escapes
        // StartAsync when the returned task is awaited.
        await Assert.ThrowsAsync<JsonReaderException>(() => StartAsync("-f", script, "-p", "{bad"));
    }

    [Fact]
    public async Task LogFolderGetsTheLogAndDetailLogAddsALineAStep()
    {
        var script = WriteScript(Array.Empty<object>(), new[] { Step(WithFile, 0, new { Url = Unreachable }) });
        // Each run gets its own folder, so the two log files with the same date can be compared.
        var plain = Directory.CreateTempSubdirectory().FullName;
        var detailed = Directory.CreateTempSubdirectory().FullName;

        await StartAsync("-f", script, "--logFolder", plain);
        await StartAsync("-f", script, "--logFolder", detailed, "--detailLog");

        // The file name uses the local date in yyyy-MM-dd format, so it must match the day the run
        // wrote the log.
        var logName = $"Robot Log {DateTime.Now:yyyy-MM-dd}.txt";
        // Steps are numbered from 1, so the only step in the script is "Step 1".
        const string stepLine = "Step 1: Activities.HTTP.HTTPResponsesWithFile: Send an HTTP request and return the content";
        Assert.DoesNotContain(stepLine, File.ReadAllText(Path.Combine(plain, logName)));
        Assert.Contains(stepLine, File.ReadAllText(Path.Combine(detailed, logName)));
    }

    [Fact]
    public async Task AProjectThatListsTheScriptLetsItUseItsNamespaces()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The project sits in the same folder that WriteScript uses and lists the script by its
        // bare file name.
        File.WriteAllText(Path.Combine(folder, "project.pixproj"), Project("script.pix"));
        // The initial value uses the unqualified name FileNamesToSend, so it compiles only if
        // Activities.HTTP.Core is imported.
        var script = WriteScript(new[] { Variable("names", "Activities.HTTP.Core.FileNamesToSend", "new FileNamesToSend()") }, Array.Empty<object>(), folder);

        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);

        // Coder's namespaces are emptied and the feature variable is set to "false". Under those
        // settings the same script is expected to fail with exit code 5. The finally block removes
        // the variable again so later tests run without it.
        Coder.SetNamespaces(Array.Empty<string>());
        Environment.SetEnvironmentVariable("FEATURE_SupportAutomaticImportOfUsingsForCSharpScripts", "false");
        try
        {
            Assert.Equal(5, (await StartAsync("-f", script)).ExitCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FEATURE_SupportAutomaticImportOfUsingsForCSharpScripts", null);
        }
    }

    [Fact]
    public async Task TheProjectIsFoundAboveTheScriptByItsRelativePath()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var scriptFolder = Path.Combine(folder, "scripts");
        // The script is written to a scripts subfolder. The project one level up lists it as
        // scripts\script.pix, next to a project file with broken XML and another that lists
        // Script.pix.
        var script = WriteScript(new[] { Variable("names", "Activities.HTTP.Core.FileNamesToSend", "new FileNamesToSend()") }, Array.Empty<object>(), scriptFolder);
        File.WriteAllText(Path.Combine(scriptFolder, "broken.pixproj"), "<RobotizationProject");
        File.WriteAllText(Path.Combine(scriptFolder, "other.pixproj"), Project("Script.pix"));
        File.WriteAllText(Path.Combine(folder, "project.pixproj"), Project(@"scripts\script.pix"));

        // Namespaces are cleared before each run so that namespaces loaded by an earlier run in
        // this process cannot satisfy the script.
        Coder.SetNamespaces(Array.Empty<string>());
        Assert.Equal(0, (await StartAsync("-f", script)).ExitCode);

        // With the parent project gone, neither project in the scripts folder is expected to
        // supply the namespace, so the run ends with 5.
        File.Delete(Path.Combine(folder, "project.pixproj"));
        Coder.SetNamespaces(Array.Empty<string>());
        Assert.Equal(5, (await StartAsync("-f", script)).ExitCode);
    }

    /// <summary>
    /// A project file that lists one script and the namespace Activities.HTTP.Core.
    /// </summary>
    private static string Project(string scriptPath) => $"""
        <RobotizationProject xmlns="http://schemas.datacontract.org/2004/07/BR.Logic" xmlns:a="http://schemas.microsoft.com/2003/10/Serialization/Arrays">
          <Files><ProjectFileItem><Path>{scriptPath}</Path></ProjectFileItem></Files>
          <ProjectNamespaces><a:string>Activities.HTTP.Core</a:string></ProjectNamespaces>
        </RobotizationProject>
        """;
}
