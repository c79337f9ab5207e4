/*
 * Drives a Chromium-based browser through a separate web host process rather than talking to the
 * browser directly. Most operations build a function object carrying WebHostInstanceId, the
 * current TabId and a timeout, serialize it to JSON, send it through the shared message service
 * and read the JSON reply. The synchronous ChromiumBrowser overrides block on their async
 * counterparts. InitAsync has to succeed first: it launches the browser, waits, then retries a
 * handshake until the host reports a tab id, which fills TabId and IsBrowserReady. Later calls
 * target TabId, which SwitchToTabAsync and NavigateAsync can change, and replies reporting
 * "complete" are usually followed by WaitLoadAsync to confirm the page finished loading.
 */
using Activities.Web.Core;
using Activities.Web.Core.HostExchangeData;
using Activities.Web.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BR.Extensions;
using CodeContractor.JsonServices;
using EvvivioRpa.Helpers.Pipes.Services;
using Polly;
using Polly.Timeout;
using Splat;
using Web.Core.Browsers.Chromium;
using CodeContractor.FeatureManagement;
using EvvivioRpa.Helpers.Pipes.Services.Exceptions;

namespace Activities.Web.Core.CoreBrowsers
{
    public class CoreBrowser : ChromiumBrowser
    {
        /// <summary>
        /// Resolved once from the Splat locator when the type is first used, so every CoreBrowser
        /// instance shares one service; instances are told apart only by the WebHostInstanceId sent
        /// with each message.
        /// </summary>
        protected static readonly IWebHostInstanceMessageService webHostMessageService = Locator.Current.GetRequiredService<IWebHostInstanceMessageService>();
        protected static readonly IWebHostBindCommand webHostBindCommand = Locator.Current.GetRequiredService<IWebHostBindCommand>();

        /// <summary>
        /// Declared with new, so it hides rather than overrides the base property: code reading the
        /// base DefaultPipeName still sees the base value, and only code going through CoreBrowser
        /// gets this per-user name.
        /// </summary>
        protected static new string DefaultPipeName { get; } = $"chromeMessagingPipe_{UserName}";

        /// <summary>
        /// Cap on a single handshake attempt inside InitAsync's retry loop, not on the whole
        /// initialization.
        /// </summary>
        private static readonly TimeSpan ReinitializeBrowserTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Milliseconds InitAsync waits after launching the browser before the first handshake
        /// attempt.
        /// </summary>
        private const int PostBrowserStartDelay = 4000;
        /// <summary>
        /// Used by CloseAsync when force is set, both as the local cancellation timeout and as the
        /// timeout sent to the host.
        /// </summary>
        private const int ForceCloseBrowserDelay = 1_000;

        /// <summary>
        /// Set to true only by InitializeBrowserAsync once the host returns a tab id; InitAsync
        /// returns early when it is already true.
        /// </summary>
        public bool IsBrowserReady { get; set; } = false;


        public override string URL
        {
            // Blocks on GetUrlAsync, so reading this property is a round trip to the host and can
            // throw CoreBrowserException.
            get => GetUrlAsync().GetTaskResultSync();
        }

        public override string BrowserName { get; }

        public virtual void RunBrowser(string launchArguments, string incognitoArg)
        {
            throw new NotImplementedException();
        }

        public virtual Process RunCoreBrowser(string launchArguments, string incognitoArg)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The synchronous overrides below block until the matching async method finishes, so
        /// exceptions from the host exchange surface directly to the caller.
        /// </summary>
        public override void Navigate(string url, int timeoutMilliseconds)
            => NavigateAsync(url, timeoutMilliseconds).TaskRunSync();

        public override void GoBack(int timeoutMilliseconds)
            => GoBackAsync(timeoutMilliseconds).TaskRunSync();

        public override void GoForward(int timeoutMilliseconds)
            => GoForwardAsync(timeoutMilliseconds).TaskRunSync();

        public override void RefreshPage(int timeoutMilliseconds)
            => RefreshPageAsync(timeoutMilliseconds).TaskRunSync();

        /// <summary>
        /// The async overload takes the timeout first and the token second, the reverse of this
        /// override's parameter order.
        /// </summary>
        public override void WaitLoad(CancellationToken ct = default, int timeoutMilliseconds = 15_000)
            => WaitLoadAsync(timeoutMilliseconds, ct).TaskRunSync();

        public override void Close()
            => CloseAsync().TaskRunSync();

        public override string ExecuteJSCode(string jscode, int timeoutMs)
            => ExecuteJsCodeAsync(jscode, timeoutMs).GetTaskResultSync();

        public override string GetHTML()
            => GetHtmlAsync().GetTaskResultSync();

        public override string[] GetFramesHtml()
            => GetFramesHtmlAsync().GetTaskResultSync();

        public override void CreateTab()
            => CreateTabAsync().TaskRunSync();

        public override void SwitchToTab(string tabTitle)
            => SwitchToTabAsync(tabTitle).TaskRunSync();

        public override IReadOnlyList<string> GetOpenedTabs()
            => GetOpenedTabsAsync().GetTaskResultSync();

        public override string GetProcessName()
            => String.Empty;

        /// <summary>
        /// The timeout in milliseconds bounds the whole sequence: the optional bind wait, the
        /// launch delay and every handshake retry. Returns IsBrowserReady, which is true once a
        /// handshake has succeeded.
        /// </summary>
        public async Task<bool> InitAsync(string launchArguments, string incognitoArg, int timeout,
            CancellationToken cancellationToken)
        {
            // A second call after a successful start returns immediately without launching another
            // browser.
            if (IsBrowserReady) return IsBrowserReady;


            using var cts = new CancellationTokenSource(timeout);
            // Cancels when either the caller's token fires or the overall timeout elapses;
            // InitAsync later tells the two apart to decide which exception to throw.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);


            // Tab id 0 is sent because no tab is known yet; the message is serialized once and
            // resent unchanged by every retry attempt.
            var getActiveInfo = new GetActiveInfoFunction(WebHostInstanceId, 0, 15000);
            string message = getActiveInfo.ToJsonString();

            // When this feature is enabled, launching waits until the host reports a bound client
            // for this instance; a cancellation here happens outside the try block, so it
            // propagates as OperationCanceledException.
            if (RpaFeatureManager.Default.IsEnabled(Features.Feat39956_BrowserBindSync))
            {
                await webHostBindCommand.WaitBindClientAsync(TimeSpan.FromMilliseconds(timeout), WebHostInstanceId, linkedCts.Token);
            }            

            RunCoreBrowser(launchArguments, incognitoArg);

            // Also outside the try block, so an expiring overall timeout during this delay
            // surfaces as OperationCanceledException rather than CoreBrowserException.
            await Task.Delay(PostBrowserStartDelay, linkedCts.Token);

            try
            {
                // Retry is the outer policy and timeout the inner one, so each attempt gets at
                // most 5 seconds and any failure other than OperationCanceledException starts a
                // new attempt; the loop ends only on success or when the linked token cancels.
                var timeoutPolicy = Policy.TimeoutAsync(ReinitializeBrowserTimeout);
                var retryPolicy = Policy.Handle<TimeoutRejectedException>()
                    .Or<Exception>(ex => ex is not OperationCanceledException)
                    .RetryForeverAsync();
                var policy = Policy.WrapAsync(retryPolicy, timeoutPolicy);

                // The token c passed to the attempt is cancelled by the 5-second timeout policy as
                // well as by the linked token.
                TabId = await policy.ExecuteAsync(async (c) => await InitializeBrowserAsync(message, c), linkedCts.Token);
            }
            catch (Exception ex) when (ex is WebHostConnectException or OperationCanceledException)
            {
                // Caller cancellation is rethrown as is; an expired overall timeout is reported as
                // a connection error instead.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new CoreBrowserException(ChromiumResources.WebHost_Error_Connection);
            }

            return IsBrowserReady;
        }

        public async Task WaitLoadAsync(int timeoutMilliseconds = 15_000, CancellationToken cancellationToken = default)
            => await WaitLoadAsync(WebHostInstanceId, timeoutMilliseconds, cancellationToken);

        /// <summary>
        /// Works in two stages sharing one linked token, so both together are bounded by
        /// timeoutMilliseconds. Any failure in the first stage, including a timeout, is reported as
        /// CoreBrowserException; the frame check in the second stage runs only when the first reply
        /// carries a version.
        /// </summary>
        public async Task WaitLoadAsync(string webHostInstanceId, int timeoutMilliseconds = 15_000,
            CancellationToken cancellationToken = default)
        {
            using var defaultCancel = new CancellationTokenSource(timeoutMilliseconds);
            using var linkedCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, defaultCancel.Token);

            string? version = null;

            try
            {
                var task = new WaitLoadFunction(webHostInstanceId, TabId, timeoutMilliseconds) { FrameId = 0 };
                var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), webHostInstanceId, linkedCancel.Token);
                // A version is read only when message.response is a string; otherwise version
                // stays null and the frame check is skipped.
                if (response["message"]["response"].TryGetString(out _))
                {
                    version = response["version"].GetString();
                }
            }
            catch
            {
                throw new CoreBrowserException(ChromiumResources.ChromiumBrowser_Error_ServerIsNotAvailible);
            }

            if (!string.IsNullOrEmpty(version))
            {
                // The host is given 1500 ms more than the wait itself so it can reply after the
                // wait expires, e.g. 15000 gives a function timeout of 16500 with WaitTimeout
                // 15000.
                var task = new WaitAllFramesFunction(webHostInstanceId, TabId, timeoutMilliseconds + 1500) { WaitTimeout = timeoutMilliseconds };
                var response = await webHostMessageService.SendMessageAndWaitSourceAsync(task.ToJsonString(), webHostInstanceId, linkedCancel.Token);

                using var result = JsonDocument.Parse(response);

                // The reply's message can be a single object, a plain string or an array of
                // per-frame replies; whichever shape arrives, every entry has to say "complete" or
                // InvalidOperationException is thrown.
                JsonElement message = result.RootElement.GetProperty("message");

                if (message.ValueKind == JsonValueKind.Object && message.GetProperty("response").GetString() != "complete")
                {
                    throw new InvalidOperationException();
                }

                if (message.ValueKind == JsonValueKind.String && message.GetString() != "complete")
                {
                    throw new InvalidOperationException();
                }

                // Any kind other than object or string is enumerated as an array; EnumerateArray
                // itself throws InvalidOperationException when the value is not an array.
                if (message.ValueKind != JsonValueKind.Object && message.ValueKind != JsonValueKind.String)
                {
                    foreach (var item in message.EnumerateArray())
                    {
                        if (item.GetProperty("message").GetProperty("response").GetString() != "complete")
                        {
                            throw new InvalidOperationException();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One handshake attempt run inside InitAsync's retry policy; every exception it throws
        /// that is not OperationCanceledException causes another attempt.
        /// </summary>
        private async Task<int> InitializeBrowserAsync(string message, CancellationToken cancellationToken)
        {
            int tabId;

            // Uses this instance's WebHostInstanceId; its own 15-second limit is usually
            // overridden by the 5-second attempt token.
            await WaitLoadAsync(timeoutMilliseconds: 15_000, cancellationToken);

            var response = await webHostMessageService.SendMessageAndWaitAsync(message, WebHostInstanceId, cancellationToken);

            // The check is a substring test on the serialized reply, and the request is resent
            // only once before the reply is parsed.
            if (!response.ToString().Contains("tabId"))
            {
                response = await webHostMessageService.SendMessageAndWaitAsync(message, WebHostInstanceId, cancellationToken);
            }

            if (response["tabId"].TryGetInt32(out tabId))
            {
                TabId = tabId;
                IsBrowserReady = true;
            }
            else
            {
                throw new CoreBrowserException("Connection failure.");
            }

            return TabId;
        }

        /// <summary>
        /// The host returns the tab list as a JSON string inside message, holding an array of
        /// objects with a title. A missing or empty string yields an empty list and a null title
        /// becomes an empty string.
        /// </summary>
        private async Task<IReadOnlyList<string>> GetOpenedTabsAsync()
        {
            using var cts = CreateTimeoutTokenSource();

            var task = new TabGetActiveTabsFunction(WebHostInstanceId, TabId, 15000);
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, cts.Token);

            string rawTabs;
            response["message"].TryGetString(out rawTabs);

            if (string.IsNullOrEmpty(rawTabs)) return Array.Empty<string>();

            using var tabs = JsonDocument.Parse(rawTabs);
            return tabs.RootElement.EnumerateArray().Select(title => title.GetProperty("title").GetString() ?? string.Empty)
                .ToArray();
        }

        /// <summary>
        /// Asks the host for the id of the tab whose title matches and makes it the target of later
        /// operations. A reply of -1 throws; a non-integer reply throws with that text as the
        /// message, and TabId is left unchanged in both cases.
        /// </summary>
        private async Task SwitchToTabAsync(string tabTitle)
        {
            using var defaultCancel = CreateTimeoutTokenSource();

            var task = new GetTabIdByTabHeaderFunction(WebHostInstanceId, TabId, 15000) { TabHeader = tabTitle };
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);
            int tabId;

            if (response["message"].TryGetInt32(out tabId))
            {
                if (tabId == -1)
                {
                    throw new InvalidOperationException("Ошибка создания вкладки.");
                }

                TabId = tabId;
            }
            else
            {
                response["message"].TryGetString(out var msg);
                throw new InvalidOperationException(msg);
            }
        }

        /// <summary>
        /// The reply is discarded and TabId is not updated, so later operations keep targeting the
        /// previous tab until SwitchToTab is called.
        /// </summary>
        private async Task CreateTabAsync()
        {
            using var defaultCancel = CreateTimeoutTokenSource();

            var task = new CreateTabFunction(WebHostInstanceId, TabId, 15000);
            _ = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);
        }

        /// <summary>
        /// Parses the raw reply text itself and expects message to be an object with an object
        /// frameId, an integer totalFramesCount and a frames array of strings. Any other shape
        /// throws CoreBrowserException carrying the raw reply.
        /// </summary>
        private async Task<string[]> GetFramesHtmlAsync()
        {
            using var defaultCancel = CreateTimeoutTokenSource();

            var task = new GetFramesHtmlFunction(WebHostInstanceId, TabId, 15000) { FrameId = 0 };
            var response =
                await webHostMessageService.SendMessageAndWaitSourceAsync(task.ToJsonString(), WebHostInstanceId,
                    defaultCancel.Token);

            using var result = JsonDocument.Parse(response);
            JsonElement message = result.RootElement.GetProperty("message");

            if (message.ValueKind != JsonValueKind.Object || message.GetProperty("frameId").ValueKind != JsonValueKind.Object)
            {
                throw new CoreBrowserException(response);
            }

            var success = message.GetProperty("totalFramesCount").TryGetInt32(out var totalFramesCount);

            if (!success)
            {
                throw new CoreBrowserException(response);
            }

            var framesCollection = message.GetProperty("frames")
                .EnumerateArray()
                .Select(frame => frame.GetString() ?? string.Empty)
                .ToArray();

            // Checked only in debug builds; release builds return whatever the frames array held.
            Debug.Assert(framesCollection.Length == totalFramesCount);

            return framesCollection;
        }

        private async Task<string> ExecuteJsCodeAsync(string jscode, int timeoutMs)
        {
            // Backslashes are doubled and zero-width spaces removed, e.g. a\b becomes a\\b before
            // sending.
            jscode = jscode.Replace(@"\", @"\\").Replace("\u200B", string.Empty);
            // Wrapping the code in a function lets a return statement in it produce the result;
            // the newline keeps a trailing // comment from swallowing the closing brace.
            jscode = @"function func(){ " + jscode + Environment.NewLine + "}; func();";

            // A timeoutMs below 1 falls back to 15 seconds locally, while the host is always given
            // 15000 ms.
            using var defaultCancel = CreateTimeoutTokenSource(timeoutMs);
            var task = new ExecuteJsCodeFunction( WebHostInstanceId, TabId,  15000) { FrameId = 0, JsCode = jscode };

            var response =
                await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId,
                    defaultCancel.Token);

            // The result is trusted only when message, its frameId and a boolean haveError are all
            // present; any other shape throws a generic error.
            if (response["message"].HasValue && response["message"]["frameId"].HasValue && response["message"]["response"]["haveError"].TryGetBoolean(out bool haveError))
            {
                // On error the script's text becomes the exception message; on success the text is
                // returned, or an empty string when it is not a string.
                if (haveError)
                {
                    response["message"]["response"]["text"].TryGetString(out var err);
                    throw new CoreBrowserException(err);
                }
                else
                {
                    if(response["message"]["response"]["text"].TryGetString(out var res))
                    {
                        return res;
                    }
                    return string.Empty;
                }
            }
            else
            {
                throw new CoreBrowserException("Error executing JS code.");
            }
        }

        private async Task<string> GetHtmlAsync()
        {
            using var defaultCancel = CreateTimeoutTokenSource();

            // Reads the HTML of frame 0 of the current tab; a null html value becomes an empty
            // string.
            var task = new GetHtmlFunction(WebHostInstanceId, TabId, 15000) { FrameId = 0 };
            var response =
                await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId,
                    defaultCancel.Token);

            if (response["message"].HasValue)
            {
                return response["message"]["html"].GetString() ?? string.Empty;
            }
            else
            {
                throw new CoreBrowserException(response["message"].GetString());
            }
        }

        /// <summary>
        /// A forced close shortens both timeouts to ForceCloseBrowserDelay and also closes the host
        /// connection in the finally block, even when the close message fails or times out. Close()
        /// calls this without force, so that path leaves the connection open.
        /// </summary>
        private async Task CloseAsync(bool force = false)
        {
            try
            {
                using var defaultCancel = new CancellationTokenSource(force ? ForceCloseBrowserDelay : 15_000);

                var task = new CloseFunction(WebHostInstanceId, TabId, force ? ForceCloseBrowserDelay : 15_000);
                await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(),
                    WebHostInstanceId,
                    defaultCancel.Token);
            }
            finally
            {
                // чтобы нормально освободить Pipe после окончания работы хост приложения.
                if (force)
                {
                    await webHostMessageService.CloseConnectionAsync(WebHostInstanceId);
                }
            }
        }

        /// <summary>
        /// A "complete" reply is followed by WaitLoadAsync under the same token, so refresh and
        /// load together share timeoutMilliseconds; any other reply throws with its message text.
        /// </summary>
        private async Task RefreshPageAsync(int timeoutMilliseconds)
        {
            using var defaultCancel = new CancellationTokenSource(timeoutMilliseconds);

            var task = new RefreshPageFunction(WebHostInstanceId, TabId, timeoutMilliseconds);
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId,
                defaultCancel.Token);

            if (response["message"].TryGetString(out var msg) && msg == "complete")
            {
                await WaitLoadAsync(timeoutMilliseconds, defaultCancel.Token);
            }
            else
            {
                throw new CoreBrowserException(msg);
            }
        }

        /// <summary>
        /// Returns the current tab's URL, with a null value mapped to an empty string.
        /// </summary>
        private async Task<string> GetUrlAsync()
        {
            using var defaultCancel = CreateTimeoutTokenSource();

            var task = new GetUrlFunction(WebHostInstanceId, TabId, 15000);
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);

            if (response["message"].HasValue)
            {
                return response["message"]["url"].GetString() ?? string.Empty;
            }
            else
            {
                throw new CoreBrowserException(response["message"].GetString());
            }
        }

        protected async Task NavigateAsync(string url, int timeoutMilliseconds)
        {
            using var defaultCancel = new CancellationTokenSource(timeoutMilliseconds);
            // Characters are then escaped for embedding in a quoted script string, e.g. it's
            // becomes it\'s and a double quote becomes \".
            url = GuardUrl(url);
            url = url.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
            // TabId 0 means no tab is known yet, so the active tab is requested first; when the
            // reply has no integer tabId, navigation is sent with tab 0.
            if (TabId == 0)
            {
                var tabTask = new GetActiveInfoFunction(WebHostInstanceId, TabId, 15000);
                var tabResponse = await webHostMessageService.SendMessageAndWaitAsync(tabTask.ToJsonString(), WebHostInstanceId,
                    defaultCancel.Token);

                if (tabResponse["tabId"].TryGetInt32(out var tabId))
                {
                    TabId = tabId;
                }
            }

            var task = new NavigateFunction(WebHostInstanceId, TabId, 15000) { Url = url };
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);

            // A non-string message skips both the load wait and the error, so the method returns
            // without confirming the page loaded.
            if (response["message"].TryGetString(out string res))
            {
                if ("complete".Equals(res))
                {
                    // Passing CancellationToken.None gives the load wait a fresh
                    // timeoutMilliseconds budget independent of the one already spent on
                    // navigation.
                    await WaitLoadAsync(timeoutMilliseconds, CancellationToken.None);
                }
                else
                {
                    throw new CoreBrowserException(res);
                }
            }
        }

        /// <summary>
        /// Fixed 15-second source, the same value CreateTimeoutTokenSource uses when given no
        /// timeout.
        /// </summary>
        protected CancellationTokenSource CreateDefaultTimeoutTokenSource()
        {
            return new CancellationTokenSource(15000);
        }

        private async Task GoBackAsync(int timeout_ms)
        {
            using var defaultCancel = new CancellationTokenSource(timeout_ms);

            var task = new GoBackFunction(WebHostInstanceId, TabId, timeout_ms);
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);
            // The reply to the navigation command is handed to CheckUrlAsync, which decides
            // whether to wait for the load.
            await CheckUrlAsync(timeout_ms, response);
        }

        private async Task GoForwardAsync(int timeout_ms)
        {
            using var defaultCancel = new CancellationTokenSource(timeout_ms);

            var task = new GoForwardFunction(WebHostInstanceId, TabId, timeout_ms);
            var response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);
            await CheckUrlAsync(timeout_ms, response);
        }

        /// <summary>
        /// Creates its own timeout source, so the check and load wait can take up to timeout_ms on
        /// top of the time the navigation command already used. A missing message or non-string
        /// response returns without waiting or throwing.
        /// </summary>
        private async Task CheckUrlAsync(int timeout_ms, JsonObject response)
        {
            using var defaultCancel = new CancellationTokenSource(timeout_ms);

            if (response["version"].HasValue)
            {
                // ждем, т.к. может происходить смена url и возникнет ситуация, когда после go back, back forward
                // происходит смена со страницы X на страницу X и возрат обратно
                await Task.Delay(500, defaultCancel.Token);
                // When the first reply carries a version, this re-query's reply replaces it and is
                // the one inspected below.
                var task = new CheckUrlFunction(WebHostInstanceId, TabId, timeout_ms);
                response = await webHostMessageService.SendMessageAndWaitAsync(task.ToJsonString(), WebHostInstanceId, defaultCancel.Token);
            }

            if (response["message"].HasValue)
            {
                if (response["message"]["response"].TryGetString(out var val))
                {
                    if (val == "complete")
                    {
                        await WaitLoadAsync(timeout_ms, defaultCancel.Token);
                    }
                    else
                    {
                        throw new CoreBrowserException(val);
                    }
                }
            }
        }

        /// <summary>
        /// Zero or negative values fall back to 15 seconds, e.g. no argument gives 15000 ms and
        /// 3000 gives 3000 ms.
        /// </summary>
        private CancellationTokenSource CreateTimeoutTokenSource(int timeoutMs = 0)
        {
            return new CancellationTokenSource(timeoutMs < 1 ? 15000 : timeoutMs);
        }
    }
}
