using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Activities.Web.Core.CoreBrowsers;
using Activities.Web.Core.HostExchangeData;
using BR.Engine.Helper;
using BR.Extensions;
using CodeContractor.JsonServices;
using Core.Exceptions;
using EvvivioRpa.Helpers.Pipes.Services;
using Splat;

namespace Web.Core.Browsers.Chromium
{
    /// <summary>
    /// A browser whose extension answers the function JSON on a named pipe. This base speaks to
    /// the pipe CurrentPipeName and its tab TabId; the core browsers override most members to
    /// speak to their own web host id instead.
    /// </summary>
    public abstract class ChromiumBrowser : WebBrowser
    {
        /// <summary>
        /// Default for host-side function timeouts and pipe waits, in milliseconds. Init waits
        /// twice this, 30 s, for the active tab.
        /// </summary>
        private const int DefaultTimeout = 15000;
        /// <summary>
        /// The launched process is waited on for at most 4 s before polling for the tab starts.
        /// </summary>
        private const int PostBrowserStartDelay = 4000;

        public static string UserName { get; } = Environment.UserName;

        /// <summary>
        /// The pipe of the browser that the user runs.
        /// </summary>
        public static string DefaultPipeName { get; } = "chromeMessagingPipe_" + UserName;

        private static IWebHostInstanceMessageService MessageService => Locator.Current.GetRequiredService<IWebHostInstanceMessageService>();

        public int TabId { get; set; }

        public string CurrentPipeName { get; set; }

        public abstract string BrowserName { get; }

        /// <summary>
        /// The URL is read from message.url of the reply, and a null string becomes empty.
        /// </summary>
        public override string URL => Send(new GetUrlFunction(CurrentPipeName, TabId, DefaultTimeout))["message"]["url"].GetString() ?? string.Empty;

        /// <summary>
        /// Launches the browser with its web host on the pipe and waits until the host names the
        /// active tab.
        /// </summary>
        protected void Init(string pipeName, string launchArguments, string incognitoArg, CancellationToken cancellationToken)
        {
            CurrentPipeName = pipeName;
            // The launch arguments travel as url and the pipe name as webHostId.
            var command = JsonSerializer.Serialize(new { url = launchArguments, webHostId = pipeName });
            // Base64 of the UTF-8 JSON keeps its quotes and spaces from splitting the command
            // line. It follows the spinner after a '#'.
            var spinner = $"{MessageService.DefaultSpinner}#{Convert.ToBase64String(Encoding.UTF8.GetBytes(command))}";
            // A browser that already runs takes the window over and the launched process ends; a new
            // one is given time to start its web host.
            ProcessHelper.Start(GetProcessName(), $"{spinner} {launchArguments} {incognitoArg}")?.WaitForExit(PostBrowserStartDelay);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Polling stops 30 s after this point, or sooner when the caller's token is cancelled.
            timeout.CancelAfter(DefaultTimeout * 2);
            while (true)
            {
                // Any failure is retried every 500 ms while the linked token is live. Once it
                // fires, the next failure propagates to the caller.
                try
                {
                    TabId = GetActiveTabId(pipeName, BrowserName).tabId;
                    return;
                }
                catch (Exception) when (!timeout.IsCancellationRequested)
                {
                    // The pause waits on the linked token, so a timeout or cancel during it ends
                    // Init with the exception thrown by Wait instead of a retry.
                    Task.Delay(500, timeout.Token).Wait(CancellationToken.None);
                }
            }
        }

        protected static async Task<(int tabId, string pipeName)> GetTabIdByHeaderAsync(string pipeName, string browserName, string tabHeader, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Tab 0 is sent because the lookup is not tied to a tab. A zero or negative timeout
            // means 15 s.
            var function = new GetTabIdByTabHeaderFunction(pipeName, 0, TimeoutOrDefault(timeout)) { TabHeader = tabHeader };
            var response = await SendAsync(function, cancellationToken).ConfigureAwait(false);
            // A non-integer message or a negative id means no tab matched.
            if (!response["message"].TryGetInt32(out var tabId) || tabId < 0)
            {
                throw new InvalidOperationException($"No {browserName} tab has the title '{tabHeader}'.");
            }

            return (tabId, pipeName);
        }

        protected static async Task<(int tabId, string pipeName)> GetTabIdByUrlAsync(string pipeName, string browserName, string tabUrl, bool exactMatch, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var function = new GetTabIdByTabUrlFunction(pipeName, 0, TimeoutOrDefault(timeout)) { TabUrl = tabUrl, ExactMatch = exactMatch };
            var response = await SendAsync(function, cancellationToken).ConfigureAwait(false);
            if (!response["message"].TryGetInt32(out var tabId) || tabId < 0)
            {
                throw new AttachToTabUrlException();
            }

            return (tabId, pipeName);
        }

        protected static (int tabId, string pipeName) GetActiveTabId(string pipeName, string browserName)
        {
            var response = SendAsync(new GetActiveInfoFunction(pipeName, 0, DefaultTimeout), CancellationToken.None).GetTaskResultSync();
            // This reply carries tabId at its top level, not under message like the others.
            if (!response["tabId"].TryGetInt32(out var tabId))
            {
                throw new InvalidOperationException($"The {browserName} web host named no active tab.");
            }

            return (tabId, pipeName);
        }

        public override void Navigate(string url, int timeoutMilliseconds)
        {
            // Backslashes are escaped first, so the backslashes added before quotes are not
            // doubled again. For example, c:\x"y becomes c:\\x\"y.
            url = GuardUrl(url).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
            // The host and the pipe wait both get the caller's timeout, and WaitLoad then gets it
            // again, so the whole call can take about twice that.
            CheckComplete(Send(new NavigateFunction(CurrentPipeName, TabId, timeoutMilliseconds) { Url = url }, timeoutMilliseconds)["message"]);
            WaitLoad(default, timeoutMilliseconds);
        }

        public override void GoBack(int timeoutMilliseconds)
        {
            Send(new GoBackFunction(CurrentPipeName, TabId, timeoutMilliseconds), timeoutMilliseconds);
            WaitLoad(default, timeoutMilliseconds);
        }

        public override void GoForward(int timeoutMilliseconds)
        {
            Send(new GoForwardFunction(CurrentPipeName, TabId, timeoutMilliseconds), timeoutMilliseconds);
            WaitLoad(default, timeoutMilliseconds);
        }

        public override void RefreshPage(int timeoutMilliseconds)
        {
            CheckComplete(Send(new RefreshPageFunction(CurrentPipeName, TabId, timeoutMilliseconds), timeoutMilliseconds)["message"]);
            WaitLoad(default, timeoutMilliseconds);
        }

        public override void WaitLoad(CancellationToken ct = default, int timeoutMilliseconds = 10000)
        {
            var response = Send(new WaitLoadFunction(CurrentPipeName, TabId, timeoutMilliseconds), timeoutMilliseconds, ct);
            CheckComplete(response["message"]["response"]);
        }

        public override void Close()
        {
            Send(new CloseFunction(CurrentPipeName, TabId, DefaultTimeout));
        }

        public override void CloseBrowser()
        {
            // The host connection is closed before any window is asked to close.
            MessageService.CloseConnectionAsync(CurrentPipeName).TaskRunSync();
            var sessionId = Process.GetCurrentProcess().SessionId;
            // Every process with this browser's executable name in the current session is asked to
            // close, including windows this instance did not open. Other sessions are left alone,
            // and CloseMainWindow only requests the close.
            foreach (var process in Process.GetProcesses().Where(p => string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(GetProcessName()), StringComparison.InvariantCultureIgnoreCase) && p.SessionId == sessionId))
            {
                process.CloseMainWindow();
            }
        }

        public override string ExecuteJSCode(string jscode, int timeoutMs)
        {
            // Wrapping the code in a function lets it use a top-level return. The newline before
            // the brace keeps a trailing // comment in jscode from swallowing it. For example,
            // return 1 becomes function func(){ return 1, a newline, then }; func();.
            jscode = "function func(){ " + jscode.Replace(@"\", @"\\").Replace("\u200B", string.Empty) + Environment.NewLine + "}; func();";
            // The host gets DefaultTimeout while the pipe wait uses timeoutMs.
            var response = Send(new ExecuteJsCodeFunction(CurrentPipeName, TabId, DefaultTimeout) { JsCode = jscode }, timeoutMs)["message"]["response"];
            // A missing haveError flag counts as an error.
            if (!response["haveError"].TryGetBoolean(out var haveError) || haveError)
            {
                throw new CoreBrowserException(response["text"].GetString() ?? "Error executing JS code.");
            }

            return response["text"].GetString() ?? string.Empty;
        }

        public override string GetHTML()
        {
            return Send(new GetHtmlFunction(CurrentPipeName, TabId, DefaultTimeout))["message"]["html"].GetString() ?? string.Empty;
        }

        public override string[] GetFramesHtml()
        {
            var source = SendSourceAsync(new GetFramesHtmlFunction(CurrentPipeName, TabId, DefaultTimeout), CancellationToken.None).GetTaskResultSync();
            using var document = JsonDocument.Parse(source);
            return document.RootElement.GetProperty("message").GetProperty("frames").EnumerateArray().Select(frame => frame.GetString() ?? string.Empty).ToArray();
        }

        public override void CreateTab()
        {
            Send(new CreateTabFunction(CurrentPipeName, TabId, DefaultTimeout));
        }

        public override void SwitchToTab(string tabTitle)
        {
            TabId = GetTabIdByHeaderAsync(CurrentPipeName, BrowserName, tabTitle, TimeSpan.Zero, CancellationToken.None).GetTaskResultSync().tabId;
        }

        public override IReadOnlyList<string> GetOpenedTabs()
        {
            // The tab list is a JSON string inside message, so it is parsed a second time. A null
            // or empty string gives no tabs.
            var tabs = Send(new TabGetActiveTabsFunction(CurrentPipeName, TabId, DefaultTimeout))["message"].GetString();
            if (string.IsNullOrEmpty(tabs)) return Array.Empty<string>();

            using var document = JsonDocument.Parse(tabs);
            return document.RootElement.EnumerateArray().Select(tab => tab.GetProperty("title").GetString() ?? string.Empty).ToArray();
        }

        public override WebElement FindElement(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken ct = default)
        {
            checkPauseOrCancel?.Invoke();
            // The host gets the search time plus 1 s and the pipe the search time plus 15 s, so
            // the host can report before the pipe gives up. For example, 5000 gives 6000 on the
            // host and 20000 on the pipe.
            var function = new FindElementFunction(CurrentPipeName, TabId, timeoutMilliseconds + 1000) { Path = path, SearchBy = searchBy.ToString(), SearchTimeout = timeoutMilliseconds };
            var message = Send(function, timeoutMilliseconds + DefaultTimeout, ct)["message"];
            // A reply without both ids gives null, not an exception.
            return message["elementId"].TryGetInt64(out var elementId) && message["frameId"].TryGetInt64(out var frameId)
                ? new ChromiumElement(this, elementId, frameId)
                : null;
        }

        public override List<WebElement> FindElements(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken ct = default)
        {
            checkPauseOrCancel?.Invoke();
            var function = new FindElementsFunction(CurrentPipeName, TabId, timeoutMilliseconds + DefaultTimeout) { Path = path, SearchBy = searchBy.ToString(), SearchTimeout = timeoutMilliseconds };
            var source = SendSourceAsync(function, ct, timeoutMilliseconds + DefaultTimeout).GetTaskResultSync();
            using var document = JsonDocument.Parse(source);
            var frames = document.RootElement.GetProperty("message");
            // A message that is not an array means nothing was found.
            if (frames.ValueKind != JsonValueKind.Array)
            {
                return new List<WebElement>();
            }

            // Each frame reply carries its own frameId. A frame whose response is not an object is
            // skipped, and every property value of response is an element id.
            return frames.EnumerateArray()
                .Select(frame => frame.GetProperty("message"))
                .Where(frame => frame.GetProperty("response").ValueKind == JsonValueKind.Object)
                .SelectMany(frame => frame.GetProperty("response").EnumerateObject()
                    .Select(element => (WebElement)new ChromiumElement(this, element.Value.GetInt64(), frame.GetProperty("frameId").GetInt64())))
                .ToList();
        }

        internal JsonObject Send(AbstractFunction function, int timeoutMilliseconds = DefaultTimeout, CancellationToken ct = default)
        {
            return JsonObject.Parse(SendSourceAsync(function, ct, timeoutMilliseconds).GetTaskResultSync());
        }

        internal static async Task<string> SendSourceAsync(AbstractFunction function, CancellationToken ct, int timeoutMilliseconds = DefaultTimeout)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This limits only the wait for the reply. The host-side timeout travels inside the
            // function.
            timeout.CancelAfter(timeoutMilliseconds);
            return await MessageService.SendMessageAndWaitSourceAsync(function.ToJsonString(), function.PipeName, timeout.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// A reply other than "complete" is the host's error.
        /// </summary>
        internal static void CheckComplete(JsonObject response)
        {
            // Only a string other than "complete" throws. A reply that is not a string passes.
            if (response.TryGetString(out var text) && text != "complete")
            {
                throw new CoreBrowserException(text);
            }
        }

        private static async Task<JsonObject> SendAsync(AbstractFunction function, CancellationToken ct)
        {
            return JsonObject.Parse(await SendSourceAsync(function, ct).ConfigureAwait(false));
        }

        private static int TimeoutOrDefault(TimeSpan timeout)
        {
            // For example, 2.5 s gives 2500, and zero or a negative span gives 15000.
            return timeout > TimeSpan.Zero ? Convert.ToInt32(timeout.TotalMilliseconds) : DefaultTimeout;
        }
    }
}
