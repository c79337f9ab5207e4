/*
 * Drives a Chromium-family browser by sending JSON function messages through the shared
 * webHostMessageService, addressed by a per-instance web host id, and reading replies from their
 * "message" property. Static attach methods first ask the web host for a tab id, then hand that id
 * and the web host id to CoreBrowserBuilder to produce a browser of the requested type. Element
 * searches run asynchronously and are exposed through blocking overrides. Process launch encodes
 * the url and web host id into the command line, and closing first drops the web host connection
 * and then asks matching browser windows in the current session to close.
 */
#nullable  disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BR.Engine.Helper;
using CodeContractor.JsonServices;
using Core.Exceptions;
using Web.Core;
using Activities.Web.Core.HostExchangeData;

namespace Activities.Web.Core.CoreBrowsers
{
    public class ChromeCoreBrowser : CoreBrowser
    {
        /// <summary>
        /// Milliseconds waited before every multi-element search and again before the one retry
        /// when the web host answers with an empty object.
        /// </summary>
        private const int FindElementsDelay = 500;
        /// <summary>
        /// Milliseconds both attach methods wait before their first message to the web host.
        /// </summary>
        private const int BrowserStartDelay = 3000;

        private const string BrowserNameConst = "Chrome";

        /// <summary>
        /// Only the branch that leaves launch arguments unchanged checks this; the incognito flag
        /// that gets appended comes from the caller's argument.
        /// </summary>
        private const string IncognitoArg = "--incognito";

        public override string BrowserName => BrowserNameConst;

        public ChromeCoreBrowser()
        {
            // Every instance starts with its own fresh id; the attach methods make another one and
            // pass it to the builder instead.
            WebHostInstanceId = GetWebHostId();
        }

        /// <summary>
        /// When true, FindElementsAsync sends its search twice and keeps only the second reply.
        /// </summary>
        public bool IsAttachedActiveTab { get; set; }

        public static ChromeCoreBrowser AttachToActiveTab()
        {
            return new ChromeCoreBrowser { IsAttachedActiveTab = true };
        }

        /// <summary>
        /// The timeout goes to the web host in whole milliseconds, so a TimeSpan over
        /// Int32.MaxValue ms (about 24.8 days) makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        public static async Task<T> AttachByTabHeaderAsync<T>(string tabHeader, TimeSpan timeout, CancellationToken cancellationToken = default)
            where T : WebBrowser
        {
            await Task.Delay(BrowserStartDelay, cancellationToken);

            var webHostId = GetWebHostId();
            var function = new GetTabIdByTabHeaderFunction(webHostId, 0, Convert.ToInt32(timeout.TotalMilliseconds))
            {
                TabHeader = tabHeader
            };
            var response = await webHostMessageService
                .SendMessageAndWaitAsync(function.ToJsonString(), webHostId, cancellationToken);
            // The tab id is taken from the reply's "message" value read as an integer.
            response["message"].TryGetInt32(out var tabId);

            // A negative tab id means no tab has the title.
            if (tabId < 0)
            {
                throw new InvalidOperationException($"No tab has the title '{tabHeader}'.");
            }

            // T is matched by exact type, so a subclass of one of the three browsers, or any other
            // WebBrowser type, falls through to the default return.
            if (typeof(T) == typeof(ChromeCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseChrome()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            if (typeof(T) == typeof(FirefoxCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseFirefox()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            if (typeof(T) == typeof(YandexCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseYandex()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            // Reached for an unmatched T; because T is a reference type, the caller gets null.
            return default;
        }

        /// <summary>
        /// Same flow as the title-based attach; exactMatch is passed to the web host, which does
        /// the url comparison.
        /// </summary>
        public static async Task<T> AttachByTabUrlAsync<T>(
            string tabUrl,
            bool exactMatch,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
            where T : WebBrowser
        {
            await Task.Delay(BrowserStartDelay, cancellationToken);

            var webHostId = GetWebHostId();
            var function = new GetTabIdByTabUrlFunction(webHostId, 0, Convert.ToInt32(timeout.TotalMilliseconds))
            {
                TabUrl = tabUrl,
                ExactMatch = exactMatch,
            };
            var response = await webHostMessageService
                .SendMessageAndWaitAsync(function.ToJsonString(), webHostId, cancellationToken);

            response["message"].TryGetInt32(out var tabId);

            if (tabId < 0)
            {
                // A negative tab id means no tab matched the url.
                throw new AttachToTabUrlException();
            }

            if (typeof(T) == typeof(ChromeCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseChrome()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            if (typeof(T) == typeof(FirefoxCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseFirefox()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            if (typeof(T) == typeof(YandexCoreBrowser))
            {
                return (T)await CoreBrowserBuilder.Instance
                                               .UseYandex()!
                                               .SetTabId(tabId)
                                               .UseWebHostId(webHostId)
                                               .BuildAsync();
            }

            return default;
        }

        public override WebElement FindElement(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken cancellationToken = default)
        {
            // Blocks the caller until the async search completes; the result is null when the
            // element is not found.
            return FindElementAsync(path, searchBy, timeoutMilliseconds, cancellationToken).GetTaskResultSync();
        }

        public override List<WebElement> FindElements(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken cancellationToken = default)
        {
            // Blocks until every frame has answered; an empty list means nothing matched.
            return FindElementsAsync(path, searchBy, timeoutMilliseconds, checkPauseOrCancel,cancellationToken).GetTaskResultSync();
        }

        private async Task<List<WebElement>> FindElementsAsync(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancelAction, CancellationToken ct)
        {
            // Runs once, before the delay, so a pause or cancel raised from the action stops the
            // search before any message is sent.
            checkPauseOrCancelAction.Invoke();
            await Task.Delay(FindElementsDelay, ct);

            // Web host round trips run on this default-timeout source rather than on ct; ct only
            // controls the delays and the timeout decision in GetAllFrameInfoAsync.
            using var defaultTimeoutToken = CreateDefaultTimeoutTokenSource();
            var result = new List<WebElement>();
            // The message timeout is the caller's timeout plus 15000 ms, while the search itself
            // is capped at 7500 ms; for a 2000 ms caller timeout the message gets 17000 ms.
            var function = new FindElementsFunction(
                WebHostInstanceId,
                TabId,
                15000 + timeoutMilliseconds)
            {
                Path = path,
                SearchBy = string.Empty + searchBy,
                SearchTimeout = 7500,
            };
            var responseJson = await GetAllFrameInfoAsync(defaultTimeoutToken, function, ct);

            // With an attached active tab the first reply is disposed and the same search is sent
            // again; only the second answer is parsed.
            if (IsAttachedActiveTab)
            {
                responseJson.Dispose();
                responseJson = await GetAllFrameInfoAsync(defaultTimeoutToken, function, ct);
            }

            using var responseDocument = responseJson;
            var jsonElement = responseJson.RootElement.GetProperty("message");
            // A non-array message is a status string: "-1" or "complete" yields an empty list, and
            // any other text is raised as a CoreBrowserException.
            if (jsonElement.ValueKind != JsonValueKind.Array)
            {
                var stringResult = jsonElement.ToString();
                if (stringResult != "-1" && stringResult != "complete")
                {
                    throw new CoreBrowserException(stringResult);
                }

                return result;
            }

            // Each array entry is one frame's reply holding message.frameId and a message.response
            // object whose property values are element ids.
            foreach (var elementJsonValue in jsonElement.EnumerateArray())
            {
                try
                {
                    var messageElement = elementJsonValue.GetProperty("message");
                    var frameId = messageElement.GetProperty("frameId").GetInt64();
                    var responseElements = messageElement.GetProperty("response");
                    if (responseElements.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var keyAndValue in responseElements.EnumerateObject())
                    {
                        // Property names are ignored; each value becomes one element bound to this
                        // tab, web host id and the entry's frame.
                        result.Add(new ChromiumCoreElement(this, TabId, keyAndValue.Value.GetInt64(), WebHostInstanceId, frameId));
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// The returned JsonDocument belongs to the caller, who must dispose it; any document
        /// replaced here is disposed first.
        /// </summary>
        private async Task<JsonDocument> GetAllFrameInfoAsync(
            CancellationTokenSource defaultTimeoutToken,
            FindElementsFunction function,
            CancellationToken cancellationToken)
        {
            var getElementAllFramesFunctionJson = await webHostMessageService
                    .SendMessageAndWaitSourceAsync(function.ToJsonString(), WebHostInstanceId, defaultTimeoutToken.Token);
            var responseJson = JsonDocument.Parse(getElementAllFramesFunctionJson);

            // An empty "{}" reply gets exactly one resend after a 500 ms pause, but only while the
            // caller has not cancelled.
            if (!cancellationToken.IsCancellationRequested && getElementAllFramesFunctionJson.Equals("{}"))
            {
                await Task.Delay(FindElementsDelay, cancellationToken);
                getElementAllFramesFunctionJson = await webHostMessageService
                    .SendMessageAndWaitSourceAsync(function.ToJsonString(), WebHostInstanceId, defaultTimeoutToken.Token);
                responseJson.Dispose();
                responseJson = JsonDocument.Parse(getElementAllFramesFunctionJson);
            }

            // If the caller cancelled and the reply is still "{}", the search counts as timed out
            // instead of returning an empty document.
            if (cancellationToken.IsCancellationRequested && getElementAllFramesFunctionJson.Equals("{}"))
            {
                responseJson.Dispose();
                throw new TimeoutException();
            }

            return responseJson;
        }

        private async Task<WebElement> FindElementAsync(string path, ElementSearchBy searchBy, int timeoutMilliseconds, CancellationToken ct)
        {
            // Waits for the page to load, for up to 15000 ms, before searching.
            await WaitLoadAsync(15000, ct);
            // The web host gets 1000 ms more than the search timeout so that a search that ends at
            // its own limit can still send back a reply.
            var function = new FindElementFunction(
                WebHostInstanceId,
                TabId,
                timeoutMilliseconds + 1000)
            {
                Path = path,
                SearchBy = string.Empty + searchBy,
                SearchTimeout = timeoutMilliseconds
            };
            var elementIdJson = await webHostMessageService
                    .SendMessageAndWaitAsync(function.ToJsonString(), WebHostInstanceId, ct);
            elementIdJson["message"]["elementId"].TryGetInt64(out var elementId);
            elementIdJson["message"]["frameId"].TryGetInt64(out var frameId);
            // The message may be a plain integer instead of an object; the value -1 there means
            // not found.
            elementIdJson["message"].TryGetInt32(out var statusCode);
            // A missing message or the -1 status forces the not-found result; otherwise the
            // element id read above is used even if it was absent and left at 0.
            if (!elementIdJson["message"].HasValue || statusCode == -1)
            {
                elementId = -1;
            }

            return elementId == -1 ? null : new ChromiumCoreElement(this, TabId, elementId, WebHostInstanceId, frameId);
        }

        public override Process RunCoreBrowser(string launchArguments, string incognitoArg)
        {
            // The JSON carries the url exactly as passed, null included, before any flags are
            // appended below.
            var command = JsonSerializer.Serialize(new { url = launchArguments, webHostId = WebHostInstanceId });
            var launchArgumentsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(command));
            if (launchArguments == null)
            {
                launchArguments = string.Empty;
            }

            if (incognitoArg != null && launchArguments != null && !launchArguments.Contains(incognitoArg))
            {
                launchArguments = launchArguments + " " + incognitoArg;
            }
            else if (launchArguments != null && launchArguments.Contains(IncognitoArg))
            {
                launchArguments = launchArguments ?? "";
            }
            else
            {
                launchArguments += " --new-window";
            }

            // The final argument string is the service's DefaultSpinner value, '#', the base64
            // JSON, a space, then the plain arguments.
            launchArgumentsBase64 = $@"{webHostMessageService.DefaultSpinner}#{launchArgumentsBase64} {launchArguments}";

            return ProcessHelper.Start(GetProcessName(), launchArgumentsBase64);
        }

        public override void CloseBrowser()
        {
            CloseCoreBrowser(GetProcessName());
        }

        /// <summary>
        /// This name is used both to start the browser and to find its processes when closing.
        /// </summary>
        public override string GetProcessName()
        {
            return OperatingSystem.IsWindows() ? "chrome.exe" : "chromium";
        }

        protected void CloseCoreBrowser(string processName)
        {
            // Drops this instance's web host connection and blocks until that finishes, before any
            // window is touched.
            webHostMessageService.CloseConnectionAsync(WebHostInstanceId).TaskRunSync();

            var sessionId = Process.GetCurrentProcess().SessionId;
            // Matching is case-insensitive on the name without its extension, so "chrome.exe"
            // matches processes named "chrome", and only processes in the caller's session are
            // included.
            foreach (Process process in Process.GetProcesses().Where(x => (string.Equals(x.ProcessName, Path.GetFileNameWithoutExtension(processName), StringComparison.InvariantCultureIgnoreCase) ) && x.SessionId == sessionId))
            {
                // Every matching process is asked to close its main window, including browser
                // windows this instance did not start.
                process.CloseMainWindow();
            }
        }

        private static string GetWebHostId()
        {
            // The id is the user name, an underscore and 32 hex digits of a new GUID with no
            // dashes, so each call returns a different id.
            return $"{Environment.UserName}_{Guid.NewGuid():N}";
        }
    }
}
