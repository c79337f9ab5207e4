// Stand-in for a browser with its extension and native messaging host. The launchers in
// launchers/ start it with the arguments that the browser classes give the browser: the spinner
// page, '#', and the launch command in Base64 JSON (the web host id under "webHostId" or
// "spinner"), then the plain arguments. It drives a headless Chromium through PuppeteerSharp and
// answers the function JSON with JSON-RPC ExecuteFunctionAsync on the named pipe of that web host
// id, and on the user's default pipe while no other browser serves it. It ends when its last tab
// closes or when the program that launched it ends.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using PuppeteerSharp;
using StreamJsonRpc;
using WebHost;

var command = args.FirstOrDefault(arg => arg.Contains('#'));
using var launch = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(command!.Split('#', 2)[1])));
var webHostId = launch.RootElement.TryGetProperty("webHostId", out var id) ? id.GetString()! : launch.RootElement.GetProperty("spinner").GetString()!;
var startUrls = args.Where(arg => arg != command && Uri.TryCreate(arg, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http")).ToList();
var defaultPipe = "chromeMessagingPipe_" + Environment.UserName;

// A second launch for a web host that already runs opens a window there, as a browser does.
if (await Pipes.IsServedAsync(webHostId))
{
    await Pipes.SendAsync(webHostId, JsonSerializer.Serialize(new { function = "createWindow", url = startUrls.FirstOrDefault() }));
    return;
}

var ready = new TaskCompletionSource<Tabs>();
var functions = new Functions(ready.Task);
var ended = new TaskCompletionSource();
_ = Pipes.WatchParentAsync(ended);
_ = Pipes.ServeAsync(webHostId, functions);
if (webHostId != defaultPipe && !await Pipes.IsServedAsync(defaultPipe))
{
    _ = Pipes.ServeAsync(defaultPipe, functions);
}

var userDataDir = Directory.CreateTempSubdirectory("webhost-").FullName;
var browser = await Puppeteer.LaunchAsync(new LaunchOptions
{
    ExecutablePath = "/usr/bin/chromium",
    Headless = true,
    UserDataDir = userDataDir,
    Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-features=BackForwardCache" },
});
var incognito = args.Contains("--incognito") || args.Contains("-private-window");
var tabs = await Tabs.OpenAsync(incognito ? await browser.CreateBrowserContextAsync() : browser.DefaultContext, startUrls.FirstOrDefault());
tabs.LastTabClosed += () => ended.TrySetResult();
ready.SetResult(tabs);

await ended.Task;
await browser.CloseAsync();
Directory.Delete(userDataDir, true);
