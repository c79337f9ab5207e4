/*
 * Runs the web activities through Robot scripts on pages served by WebHostFixture. The constructor
 * registers HTML in the static WebHostFixture.Pages; RunOnPageAsync navigates the fixture's shared
 * browser to a page and writes a script whose first variable attaches to that tab by title. It
 * then runs the script with StartAsync. Find, Inputs and Appears build the steps: activity name,
 * option number and inputs written as C# code text. Tests check ExitCode (0 on success, 6 when an
 * activity fails) and Error, and read script variables back through Value or run.Variables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Program.Tests.Web;
using Xunit;
using static Program.Tests.RobotRun;

namespace Program.Tests.ActivitiesWeb;

/// <summary>
/// Runs the web activities in Robot scripts on the stand-in's browser, attached by the title of
/// the page that the test opened, or built in the script.
/// </summary>
[Collection(WebHostCollection.Name)]
public class WebActivitiesTests
{
    /// <summary>
    /// Code text for enum members, inserted into scripts unquoted, unlike search strings, which go
    /// through Literal.
    /// </summary>
    private const string Id = "Web.Core.ElementSearchBy.Id";
    private const string XPath = "Web.Core.ElementSearchBy.XPath";

    private readonly WebHostFixture _web;

    public WebActivitiesTests(WebHostFixture web)
    {
        _web = web;
        // On the form page, #name and #secret echo what is typed into #typed and #copy, #short
        // keeps at most 2 characters, and #color writes the chosen value to #chosen. After 5000 ms
        // #gone is removed and #late added, so waits for them need longer timeouts.
        WebHostFixture.Pages["/form"] = """
            <title>Form</title>
            <input id="name" oninput="typed.textContent = this.value"><p id="typed"></p><input id="short" maxlength="2">
            <input id="secret" type="password" oninput="copy.textContent = this.value"><p id="copy"></p>
            <select id="color" onchange="chosen.textContent = this.value"><option id="red" value="r">Red</option><option id="blue" value="b">Blue</option></select>
            <p id="chosen"></p><p id="stays">Stays</p><p id="gone">Going</p>
            <script>setTimeout(() => { gone.remove(); document.body.insertAdjacentHTML('beforeend', '<p id="late">Late</p>'); }, 5000);</script>
            """;
        // The header repeats "Name", and Next leads to /rows2, which has no Next link, so paging
        // stops there.
        WebHostFixture.Pages["/rows1"] = """
            <title>Rows</title><a id="next" href="/rows2">Next</a>
            <table id="t"><tr><td>Name</td><td>Name</td><td>Age</td></tr><tr><td>Ann</td><td>A</td><td>30</td></tr><tr><td>Bob</td><td>B</td><td>40</td></tr></table>
            """;
        WebHostFixture.Pages["/rows2"] = """
            <title>Rows 2</title>
            <table id="t"><tr><td>Name</td><td>Name</td><td>Age</td></tr><tr><td>Cid</td><td>C</td><td>50</td></tr><tr><td>Dan</td><td>D</td><td>60</td></tr></table>
            """;
        // The top-left header cell is empty, which exercises the fallback column name.
        WebHostFixture.Pages["/corner"] = "<title>Corner</title><table id=\"t\"><tr><td></td><td>Q1</td></tr><tr><td>North</td><td>10</td></tr></table>";
    }

    /// <summary>
    /// Browser names the script variable made in RunOnPageAsync; extra inputs in more are merged
    /// into the same dictionary.
    /// </summary>
    private static object Find(string activity, int option, string searchBy, string searchString, object? more = null) =>
        Step("Activities.Web." + activity, option, Inputs(new { Browser = "browser", SearchBy = searchBy, SearchString = Literal(searchString) }, more));

    /// <summary>
    /// Every public property of both objects becomes a name-to-text pair; a name present in both
    /// would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Inputs(object input, object? more) =>
        new[] { input, more ?? new { } }.SelectMany(o => o.GetType().GetProperties().Select(p => (p.Name, Value: p.GetValue(o)!.ToString()!))).ToDictionary(p => p.Name, p => p.Value);

    /// <summary>
    /// Option 0 waits for the element to appear, here for at most 3 seconds.
    /// </summary>
    private static object Appears(string xpath) => Find("WaitForWebElement", 0, XPath, xpath, new { Timeout = "3" });

    /// <summary>
    /// Opens the page in the shared browser and runs the steps on it, attached by its title.
    /// </summary>
    private async Task<RobotRun> RunOnPageAsync(string page, string title, object[] steps, params object[] variables)
    {
        // The shared browser must show the page first so that a tab with the expected title exists
        // for the script to attach to.
        _web.Browser.Navigate(_web.Url + page, 10000);
        var browser = Variable("browser", "Web.Core.WebBrowser",
            $"await Activities.Web.Core.CoreBrowsers.ChromeCoreBrowser.AttachByTabHeaderAsync<Activities.Web.Core.CoreBrowsers.ChromeCoreBrowser>({Literal(title)}, TimeSpan.FromSeconds(10))");
        // browser is put first so later variables, such as element, can refer to it.
        return await StartAsync("run", "-f", WriteScript(variables.Prepend(browser).ToArray(), steps));
    }

    [Fact]
    public async Task SendKeysInElementTypesAndChecksTheText()
    {
        // #short keeps only "An" of "Ann", so with ValueCheck the step fails with exit code 6,
        // while without the check the same typing succeeds.
        var typed = await RunOnPageAsync("form", "Form", new[] { Find("SendKeysInElement", 0, Id, "name", new { Keys = Literal("Ann"), ValueCheck = "true" }), Appears("//p[@id='typed' and .='Ann']") });
        var cut = await RunOnPageAsync("form", "Form", new[] { Find("SendKeysInElement", 0, Id, "short", new { Keys = Literal("Ann"), ValueCheck = "true" }) });
        var plain = await RunOnPageAsync("form", "Form", new[] { Find("SendKeysInElement", 0, Id, "short", new { Keys = Literal("Ann") }) });

        Assert.Equal(0, typed.ExitCode);
        Assert.Equal(6, cut.ExitCode);
        Assert.StartsWith("The element does not hold the text that was typed.", cut.Error);
        Assert.Equal(0, plain.ExitCode);
    }

    [Fact]
    public async Task SendSecureTextInElementTypesTheSecret()
    {
        // Option 1 acts on an element held in a variable instead of searching for one.
        var run = await RunOnPageAsync("form", "Form",
            new[] { Step("Activities.Web.SendSecureTextInElement", 1, new { Element = "element", Keys = "new System.Net.NetworkCredential(\"\", \"s3cret\").SecurePassword" }), Appears("//p[@id='copy' and .='s3cret']") },
            Variable("element", "Web.Core.WebElement", "browser.FindElement(\"secret\", Web.Core.ElementSearchBy.Id, 5000, () => { })"));

        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public async Task SelectOptionSelectsASearchedOrAHeldOptionAndFailsOnAMissingOne()
    {
        var element = Variable("element", "Web.Core.WebElement", "browser.FindElement(\"red\", Web.Core.ElementSearchBy.Id, 5000, () => { })");
        // Option 0 finds the blue option by its id; option 1 then selects the held red option, and
        // each choice is confirmed through #chosen.
        var held = await RunOnPageAsync("form", "Form", new[] { Find("SelectOption", 0, Id, "blue"), Appears("//p[@id='chosen' and .='b']"), Step("Activities.Web.SelectOption", 1, new { Element = "element" }), Appears("//p[@id='chosen' and .='r']") }, element);
        // Timeout 1 makes the search for the absent option fail quickly.
        var missing = await RunOnPageAsync("form", "Form", new[] { Find("SelectOption", 0, Id, "green", new { Timeout = "1" }) });

        Assert.Equal(0, held.ExitCode);
        Assert.Equal(6, missing.ExitCode);
        Assert.StartsWith("The element was not found.", missing.Error);
    }

    [Fact]
    public async Task SwitchToTabMakesTheTitledTabActiveAndFailsOnAnUnknownTitle()
    {
        var switchTo = (string title) => Step("Activities.Web.SwitchToTab", 0, new { Browser = "browser", TabName = Literal(title) });
        // This browser is built in the script on its own page, separate from the shared one, and
        // is closed at the end.
        var browser = Variable("browser", "Web.Core.WebBrowser", $"await Activities.Web.Core.CoreBrowsers.CoreBrowserBuilder.Instance.UseChrome().SetUrl({Literal(_web.Url + "second")}).BuildAsync()");
        // Opening one tab makes two, and the new tab shows about:blank, the title the first switch
        // uses.
        var tabs = Variable("tabs", "System.Int32", "((Func<int>)(() => { browser.CreateTab(); return browser.GetOpenedTabs().Count; }))()");
        var script = WriteScript(new[] { browser, tabs }, new[] { switchTo("about:blank"), switchTo("Nowhere") });

        var run = await StartAsync("run", "-f", script);

        // The unknown title fails the run with 6, yet the earlier switch stays in effect.
        Assert.Equal(6, run.ExitCode);
        Assert.Equal("2", run.Variables["tabs"]);
        Assert.Equal("about:blank", ((global::Web.Core.WebBrowser)Value("browser")!).URL);
        ((global::Web.Core.WebBrowser)Value("browser")!).CloseBrowser();
    }

    [Fact]
    public async Task WaitForWebElementWaitsForAnElementToAppearOrDisappear()
    {
        // Option 0 waits for appearance and 1 for disappearance; a 10-second timeout outlasts the
        // page's 5000 ms timer.
        object Wait(int option, string id, int timeout) => Find("WaitForWebElement", option, Id, id, new { Timeout = timeout.ToString() });
        var waited = await RunOnPageAsync("form", "Form", new[] { Wait(1, "gone", 10), Wait(0, "late", 10) });
        var neverAppears = await RunOnPageAsync("form", "Form", new[] { Wait(0, "never", 1) });
        var neverDisappears = await RunOnPageAsync("form", "Form", new[] { Wait(1, "stays", 1) });
        // Option 2 is not one of the handled values, and the error names optionID.
        var otherOption = await RunOnPageAsync("form", "Form", new[] { Wait(2, "stays", 1) });

        Assert.Equal(0, waited.ExitCode);
        Assert.Equal((6, "The element did not appear in time."), (neverAppears.ExitCode, neverAppears.Error.Trim()));
        Assert.Equal((6, "The element did not disappear in time."), (neverDisappears.ExitCode, neverDisappears.Error.Trim()));
        Assert.Equal(6, otherOption.ExitCode);
        Assert.Contains("optionID", otherOption.Error);
    }

    [Fact]
    public async Task ScrapingDataReadsATableAcrossPagesWithHeaders()
    {
        var scrape = (string xpath, int maxRows) => Step("Activities.Web.ScrapingData", 0,
            new { Browser = "browser", XPath = Literal(xpath), NextPageXpath = Literal("//a[@id='next']"), NextPageTimeout = "1", MaxRows = maxRows.ToString(), FirstRowIsHeaders = "true" }, new { Result = "table" });
        var table = Variable("table", "System.Data.DataTable");

        // MaxRows 0 reads every row from both pages.
        var all = await RunOnPageAsync("rows1", "Rows", new[] { scrape("//table[@id='t']", 0) }, table);
        var rows = ((DataTable)Value("table")!).Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray));
        var columns = ((DataTable)Value("table")!).Columns.Cast<DataColumn>().Select(column => column.ColumnName);
        var limited = await RunOnPageAsync("rows1", "Rows", new[] { scrape("//table[@id='t']", 2) }, table);
        var limitedRows = ((DataTable)Value("table")!).Rows.Count;
        var notTable = await RunOnPageAsync("rows1", "Rows", new[] { scrape("//a[@id='next']", 0) }, table);
        var corner = await RunOnPageAsync("corner", "Corner", new[] { scrape("//table[@id='t']", 0) }, table);

        Assert.Equal(0, all.ExitCode);
        // The repeated header Name is made unique as Name1.
        Assert.Equal(new[] { "Name", "Name1", "Age" }, columns);
        // Only the first page's header becomes column names; the second page's header row is read
        // as data.
        Assert.Equal(new[] { "Ann,A,30", "Bob,B,40", "Name,Name,Age", "Cid,C,50", "Dan,D,60" }, rows);
        // MaxRows 2 leaves one data row.
        Assert.Equal((0, 1), (limited.ExitCode, limitedRows));
        // The XPath points at a link, not a table, so scraping fails.
        Assert.Equal(6, notTable.ExitCode);
        Assert.Equal(0, corner.ExitCode);
        // The empty header cell is named "Column".
        Assert.Equal(new[] { "Column", "Q1" }, ((DataTable)Value("table")!).Columns.Cast<DataColumn>().Select(column => column.ColumnName));
    }

    [Fact]
    public async Task ScrapingDataReadsTheColumnsThatXmlNames()
    {
        // Option 1 takes its columns from the XML: each column names a header, the attribute to
        // read and an XPath, here cells 1 and 3 of every row.
        var xml = "<pointpath><columns><column name=\"Name\" attrname=\"innertext\" xpath=\"//tr/td[1]\"/><column name=\"Age\" attrname=\"innertext\" xpath=\"//tr/td[3]\"/></columns></pointpath>";
        var run = await RunOnPageAsync("rows1", "Rows",
            new[] { Step("Activities.Web.ScrapingData", 1, new { Browser = "browser", XmlString = Literal(xml), NextPageXpath = Literal("//a[@id='next']"), NextPageTimeout = "1" }, new { Result = "table" }) },
            Variable("table", "System.Data.DataTable"));

        Assert.Equal(0, run.ExitCode);
        // No header flag is given, so each page's header row appears as data.
        Assert.Equal(new[] { "Name,Age", "Ann,30", "Bob,40", "Name,Age", "Cid,50", "Dan,60" },
            ((DataTable)Value("table")!).Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray)));
    }
}
