/*
 * Drives the SAP activities end to end: each test writes a Robot script of steps, runs it through
 * StartAsync with -f, then checks the exit code, the Error or Output text, and the SAP GUI
 * elements seen through GuiApplication in the test process. Passing runs expect exit code 0, and
 * failing ones expect 6 together with a message in Error. Runs within one test share the SAP
 * state, so a later run may act on a session an earlier run logged on; CloseAll separates runs
 * that must not share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SapGui;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.Activities;

/// <summary>
/// Runs the SAP activities in Robot scripts against the SAP GUI stand-in, with a state of its own
/// for each test.
/// </summary>
public class SapActivitiesTests
{
    private const string Logon = "Activities.Desktop.Sap.Logon";
    private const string Click = "Activities.Desktop.SAP.ClickToolBarButton";
    /// <summary>
    /// Id prefix of the first session of the first connection; element ids built on it continue
    /// with wnd[0]/ for the main window.
    /// </summary>
    private const string Session = "/app/con[0]/ses[0]/";
    private static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "SapGui");

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with the settings file set
    /// and a state file of its own.
    /// </summary>
    public SapActivitiesTests()
    {
        Environment.SetEnvironmentVariable("SAPGUI_SETTINGS", Path.Combine(AppContext.BaseDirectory, "sapgui.json"));
        CloseAll();
    }

    /// <summary>
    /// Points SAPGUI_STATE at state.json in a newly created temporary folder; tests call it between
    /// runs that must not find the logon of an earlier run.
    /// </summary>
    private static void CloseAll() => Environment.SetEnvironmentVariable("SAPGUI_STATE", Path.Combine(Directory.CreateTempSubdirectory().FullName, "state.json"));

    private static string XPath(string id) => Literal($"/SapGuiElement[@Id = '{Session}wnd[0]/{id}']");

    /// <summary>
    /// Reads the status bar of the main window after a run; the toolbar tests compare it with the
    /// function that was executed.
    /// </summary>
    private static string StatusText => GuiApplication.FindById(Session + "wnd[0]/sbar").Text;

    /// <summary>
    /// Password is a script expression, not a literal, so callers pass "null" or quoted text
    /// themselves.
    /// </summary>
    private static object LogonStep(int option, string sid = "NPL", string user = "DEVELOPER", string password = "\"Secret1\"") =>
        Step(Logon, option, new { SID = Literal(sid), User = Literal(user), Password = password, PathToSapshcut = Literal(StandIn), PathToLogon = Literal(StandIn) });

    private static object Transaction(string code) => Step("Activities.Desktop.SAP.StartTransaction", null, new { Transaction = Literal(code) });

    /// <summary>
    /// Writes the variables and steps into a script file and runs it with -f.
    /// </summary>
    private static Task<RobotRun> RunAsync(object[] variables, params object[] steps) => StartAsync("-f", WriteScript(variables, steps));

    private static Task<RobotRun> RunAsync(params object[] steps) => RunAsync(Array.Empty<object>(), steps);

    [Fact]
    public async Task LogonThroughSapshcutLogsOnAndEndsWithTheErrorOfAWrongPasswordOrSystem()
    {
        // A toolbar tbar[1] in window 0 shows that the logon reached the main screen.
        Assert.Equal(0, (await RunAsync(LogonStep(0))).ExitCode);
        Assert.NotNull(GuiApplication.FindById(Session + "wnd[0]/tbar[1]"));

        // Fresh state, so the next logon does not find the session just opened.
        CloseAll();
        var wrong = await RunAsync(LogonStep(0, password: "\"Secret2\""));
        Assert.Equal(6, wrong.ExitCode);
        Assert.Contains("Name or password is incorrect", wrong.Error);

        CloseAll();
        var unknown = await RunAsync(LogonStep(0, sid: "XYZ"));
        Assert.Equal(6, unknown.ExitCode);
        Assert.Contains("System ID XYZ is unknown", unknown.Error);
    }

    [Fact]
    public async Task LogonThroughTheLogonWindowTypesTheCredentialsAndPressesEnter()
    {
        // Option 1 takes a client and a SecureString expression instead of the plain password.
        var step = Step(Logon, 1, new
        {
            SID = Literal("QAS"),
            Client = Literal("100"),
            User = Literal("TESTER"),
            SecurePassword = "new System.Net.NetworkCredential(\"\", \"Secret3\").SecurePassword",
            PathToLogon = Literal(StandIn),
        });

        Assert.Equal(0, (await RunAsync(step)).ExitCode);
        Assert.NotNull(GuiApplication.FindById(Session + "wnd[0]/tbar[1]"));
    }

    [Fact]
    public async Task LogonWithoutCredentialsOpensTheSystemsLogonScreen()
    {
        // Option 2 with a null password stops at the logon screen, whose client field RSYST-MANDT
        // must then exist.
        Assert.Equal(0, (await RunAsync(LogonStep(2, password: "null"))).ExitCode);
        Assert.NotNull(GuiApplication.FindById(Session + "wnd[0]/usr/txtRSYST-MANDT"));
    }

    [Theory]
    [InlineData(0, "null", "SapGui", "password")]
    [InlineData(1, "\"\"", "SapGui", "password")]
    [InlineData(0, "\"Secret1\"", "missing", "PathToSapshcut")]
    [InlineData(1, "\"Secret1\"", "missing", "PathToLogon")]
    public async Task LogonFailsWithoutPasswordOrPrograms(int option, string password, string program, string message)
    {
        var step = Step(Logon, option, new { Password = password, PathToSapshcut = Literal(Path.Combine(AppContext.BaseDirectory, program)), PathToLogon = Literal("/missing") });

        var run = await RunAsync(step);

        Assert.Equal(6, run.ExitCode);
        Assert.Contains(message, run.Error);
        // A failed logon leaves no session behind.
        Assert.Null(GuiApplication.FindById(Session));
    }

    [Fact]
    public async Task StartTransactionOpensItInTheSession()
    {
        // The code is given in lower case here but in upper case in the other tests.
        Assert.Equal(0, (await RunAsync(LogonStep(0), Transaction("va01"))).ExitCode);
        Assert.NotNull(GuiApplication.FindById(Session + "wnd[0]/usr/cmbVBAK-AUART"));
    }

    [Fact]
    public async Task ClickToolBarButtonPressesByTooltipOnXPathAndByIndexOnAnElement()
    {
        var byTooltip = Step(Click, 0, new { XPath = XPath("tbar[1]"), Text = Literal("Add to favorites") });
        Assert.Equal(0, (await RunAsync(LogonStep(0), byTooltip)).ExitCode);
        Assert.Equal("Function FAVO executed", StatusText);

        // This run has no logon step: it finds tbar[1] in the session the first run left, stores
        // it in bar, and presses button 0 of that element.
        var find = Step("Activities.Desktop.FindDesktopElements", 0, new { XPath = XPath("tbar[1]") }, new { Element = "bar" });
        var byIndex = Step(Click, 1, new { Element = "bar", Index = "0" });
        Assert.Equal(0, (await RunAsync(new[] { Variable("bar", "Activities.Desktop.Core.UIElement") }, find, byIndex)).ExitCode);
        Assert.Equal("Function MENU executed", StatusText);
    }

    [Theory]
    [InlineData(0, "tbar[1]", null, "Set the text or the index of the button.")]
    [InlineData(0, null, "0", "The XPath is not set.")]
    [InlineData(1, null, "0", "The element is not set.")]
    [InlineData(0, "usr/btnMISSING", "0", "The element was not found.")]
    [InlineData(0, "sbar", "0", "The element is not a toolbar.")]
    public async Task ClickToolBarButtonRefusesWhatItCannotPress(int option, string? id, string? index, string message)
    {
        // A null id or index is passed as the script expression null. The first row sets the XPath
        // but neither a Text nor an index.
        var step = Step(Click, option, new { XPath = id is null ? "null" : XPath(id), Index = index ?? "null", SearchTimeout = "0" });

        var run = await RunAsync(LogonStep(0), step);

        Assert.Equal(6, run.ExitCode);
        Assert.Contains(message, run.Error);
    }

    [Fact]
    public async Task ClicklToolbarContextMenuSelectsTheItemOfTheButtonByTooltipAndByIndex()
    {
        const string Menu = "Activities.Desktop.SAP.ClicklToolbarContextMenu";
        var grid = XPath("usr/cntlGRID/shellcont/shell");

        Assert.Equal(0, (await RunAsync(LogonStep(0), Transaction("VA01"), Step(Menu, 0, new { XPath = grid, Text = Literal("Export"), ContextMenuName = Literal("Spreadsheet") }))).ExitCode);
        Assert.Equal("Function &XXL executed", StatusText);

        // Continues in the VA01 session of the first run, this time choosing the button by index
        // 1.
        Assert.Equal(0, (await RunAsync(Step(Menu, 0, new { XPath = grid, Index = "1", ContextMenuName = Literal("Local file") }))).ExitCode);
        Assert.Equal("Function %PC executed", StatusText);
    }

    [Fact]
    public async Task GetStatusBarInfoGivesTheMessageAndRefusesOtherElements()
    {
        var read = Step("Activities.Desktop.SAP.GetStatusBarInfo", 0, new { XPath = XPath("sbar") },
            new { MessageType = "type", MessageText = "text", MessageId = "id", MessageNumber = "number", MessageData = "data" });
        var variables = new[] { "type", "text", "id", "number" }.Select(name => Variable(name, "System.String"))
            .Append(Variable("data", "System.Collections.Generic.IEnumerable`1[System.String]")).ToArray();

        // ZZ99 is no transaction, so the status bar shows an error, which GetStatusBarInfo splits
        // into type, text, id, number and data.
        Assert.Equal(0, (await RunAsync(variables, LogonStep(0), Transaction("ZZ99"), read)).ExitCode);
        Assert.Equal(new object?[] { "E", "Transaction ZZ99 does not exist", "TRAN", "001" }, new[] { "type", "text", "id", "number" }.Select(Value));
        Assert.Equal(new[] { "ZZ99" }, (IEnumerable<string>)Value("data")!);

        // Runs in the session left by the first run, where tbar[1] is a toolbar, not a status bar.
        var other = await RunAsync(Step("Activities.Desktop.SAP.GetStatusBarInfo", 0, new { XPath = XPath("tbar[1]") }));
        Assert.Equal(6, other.ExitCode);
        Assert.Contains("The element is not a status bar.", other.Error);
    }

    [Fact]
    public async Task SetSelectedComboBoxEntrySelectsByKeyAndRefusesOtherElements()
    {
        const string Select = "Activities.Desktop.Sap.SetSelectedComboBoxEntry";

        Assert.Equal(0, (await RunAsync(LogonStep(0), Transaction("VA01"), Step(Select, 0, new { XPath = XPath("usr/cmbVBAK-AUART"), EntryKey = Literal("RE") }))).ExitCode);
        Assert.Equal("RE", ((GuiComboBox)GuiApplication.FindById(Session + "wnd[0]/usr/cmbVBAK-AUART")).Key);

        var other = await RunAsync(Step(Select, 0, new { XPath = XPath("sbar"), EntryKey = Literal("RE") }));
        Assert.Equal(6, other.ExitCode);
        Assert.Contains("The element is not a combo box.", other.Error);
    }

    [Fact]
    public async Task WaitForElementWaitsForItToAppearOrDisappearAndTimesOut()
    {
        const string Wait = "Activities.Desktop.Sap.WaitForElement";

        // Option 0 waits for the VA01 combo box to appear, and option 1 waits for the logon
        // screen's client field to be gone.
        Assert.Equal(0, (await RunAsync(LogonStep(0), Transaction("VA01"),
            Step(Wait, 0, new { XPath = XPath("usr/cmbVBAK-AUART") }),
            Step(Wait, 1, new { XPath = XPath("usr/txtRSYST-MANDT") }))).ExitCode);

        // The logon field does not return in the VA01 session, so the wait with Timeout 1 fails.
        var late = await RunAsync(Step(Wait, 0, new { XPath = XPath("usr/txtRSYST-MANDT"), Timeout = "1" }));
        Assert.Equal(6, late.ExitCode);
        Assert.Contains("The wait for the element timed out.", late.Error);
    }

    [Fact]
    public async Task StepsOfKindCitrixRuntimerRunThroughTheCitrixRuntimer()
    {
        // RuntimerKind sends this step through the Citrix runtimer, which writes a line naming the
        // activity to Output; the transaction must still open.
        var step = Step("Activities.Desktop.SAP.StartTransaction", null, new { Transaction = Literal("VA01"), RuntimerKind = "BR.Remote.RuntimerKind.CitrixRuntimer" });

        var run = await RunAsync(LogonStep(0), step);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("The Citrix runtimer runs Activities.Desktop.SAP.StartTransaction.", run.Output);
        Assert.NotNull(GuiApplication.FindById(Session + "wnd[0]/usr/cmbVBAK-AUART"));
    }
}
