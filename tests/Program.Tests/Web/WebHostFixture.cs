/*
 * Serves fixed HTML pages from Kestrel on a loopback port that the system picks, and builds one
 * Chrome browser against them for every test in the collection. Startup runs in a set order: the
 * server starts so Url is known, TMPDIR and PATH are redirected, the message services are
 * registered, and only then is the browser built, so whatever it launches inherits the new
 * environment. Teardown kills the direct child processes running WebHost.dll. It then stops the
 * server, restores TMPDIR and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Activities.Web.Core.CoreBrowsers;
using Activities.Web.Core.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Splat;
using Web.Core;
using Xunit;

namespace Program.Tests.Web;

/// <summary>
/// Test classes marked with this collection name share one WebHostFixture instance and its browser.
/// </summary>
[CollectionDefinition(Name)]
public sealed class WebHostCollection : ICollectionFixture<WebHostFixture>
{
    public const string Name = "web host";
}

/// <summary>
/// Serves the test pages from 127.0.0.1, puts the web host stand-in's launchers first on PATH,
/// registers the pipe services as the Robot's start does, and launches one Chrome that holds the
/// user's default pipe. The pipes live in a temporary folder of their own, apart from any browser
/// that runs beside the tests. The stand-ins that the tests launched are ended at the close.
/// </summary>
public sealed class WebHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Keys are request paths without an extension. The link with id "more" on /table leads to
    /// /table2 for the paging tests.
    /// </summary>
    public static readonly Dictionary<string, string> Pages = new()
    {
        ["/"] = """
            <title>Index</title><a id="next" href="/second">Second</a>
            <input id="name" name="user" class="field"><input id="count" type="number" value="1">
            <select id="color"><option id="red" value="r">Red</option><option id="blue" value="b">Blue</option></select>
            <div id="list"><p class="item">One</p><p class="item">Two</p></div><iframe src="/frame"></iframe>
            """,
        ["/second"] = "<title>Second</title><p id=\"here\">Second page</p>",
        ["/frame"] = "<title>Frame</title><button id=\"inner\" name=\"inner\" class=\"item\">In frame</button>",
        ["/table"] = """
            <title>Table</title><table id="t"><tr><th rowspan="2">Name</th><th colspan="2">Price</th></tr><tr><th>Net</th><th>Gross</th></tr>
            <tr><td>A</td><td>1</td><td>2</td></tr><tr><td>B</td><td rowspan="2">3</td><td>4</td></tr><tr><td>C</td><td>5</td></tr></table>
            <a id="more" href="/table2">Next</a><p id="p">Not a table</p>
            """,
        ["/table2"] = "<title>Table 2</title><table id=\"t\"><tr><th>Name</th><th>Net</th><th>Gross</th></tr><tr><td>D</td><td>7</td><td>8</td></tr><tr><td>E</td><td>9</td><td>10</td><td>more</td></tr></table>",
        ["/plain"] = "<table id=\"t\"><tr><td>x</td><td><table><tr><td>in</td></tr></table></td></tr><tr><td>y</td><td>z</td></tr></table>",
    };

    private WebApplication? _app;
    /// <summary>
    /// The folder that TMPDIR points to while the tests run, deleted at dispose.
    /// </summary>
    private string _pipes = "";
    /// <summary>
    /// The prior TMPDIR, which may be null; restoring null removes the variable again.
    /// </summary>
    private string? _temp;

    public string Url { get; private set; } = "";

    public static string Launchers { get; } = Path.Combine(FindRoot(), "stubs", "WebHost", "launchers");

    public ChromeCoreBrowser Browser { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system choose a free port, which is read from Urls after StartAsync.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        _app = builder.Build();
        _app.Run(context =>
        {
            context.Response.ContentType = "text/html";
            // Stripping the extension maps "/table.html" to "/table", and any other path gets a
            // page titled Missing.
            return context.Response.WriteAsync(Pages.GetValueOrDefault(Path.ChangeExtension(context.Request.Path.Value!, null), "<title>Missing</title>"));
        });
        await _app.StartAsync();
        // There is exactly one listen address, and it has no trailing slash, so the "/" added here
        // lets page names be appended directly.
        Url = _app.Urls.Single() + "/";
        _temp = Environment.GetEnvironmentVariable("TMPDIR");
        _pipes = Directory.CreateTempSubdirectory("webhost-tests-").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", _pipes);
        // The launchers folder comes first, so its programs are found before any others of the
        // same name, and ":" is the Unix separator.
        Environment.SetEnvironmentVariable("PATH", Launchers + ":" + Environment.GetEnvironmentVariable("PATH"));
        Locator.CurrentMutable.RegisterWebHostMessageServices();
        Browser = (ChromeCoreBrowser)await CoreBrowserBuilder.Instance.UseChrome().SetUrl(Url).BuildAsync();
    }

    public async Task DisposeAsync()
    {
        // Each /proc/<pid>/stat file describes one running process.
        foreach (var stat in Directory.GetDirectories("/proc").Select(dir => Path.Combine(dir, "stat")).Where(File.Exists))
        {
            // The command name in parentheses can hold spaces, so splitting after the last ") "
            // leaves the state in fields[0] and the parent pid in fields[1].
            var fields = TryRead(stat).Split(") ").Last().Split(' ');
            // Only direct children of this test process with WebHost.dll on their command line are
            // ended.
            if (fields.Length > 1 && fields[1] == Environment.ProcessId.ToString() && TryRead(Path.GetDirectoryName(stat) + "/cmdline").Contains("WebHost.dll"))
            {
                using var webHost = Process.GetProcessById(int.Parse(Path.GetFileName(Path.GetDirectoryName(stat))!));
                // Passing true also kills the process's own descendants.
                webHost.Kill(true);
                webHost.WaitForExit();
            }
        }

        // This assumes InitializeAsync ran.
        await _app!.DisposeAsync();
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
        Directory.Delete(_pipes, true);
    }

    /// <summary>
    /// Finds a tab of the shared browser by its title.
    /// </summary>
    public async Task<ChromeCoreBrowser> TabAsync(string title)
    {
        return await ChromeCoreBrowser.AttachByTabHeaderAsync<ChromeCoreBrowser>(title, TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Returns an empty string when the read fails, such as when the process exits while /proc is
    /// scanned, so the scan goes on.
    /// </summary>
    private static string TryRead(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return "";
        }
    }

    /// <summary>
    /// Walks up from the test binaries' folder to the first ancestor that holds a "stubs" folder.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory!.FullName, "stubs")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
