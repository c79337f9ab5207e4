/*
 * Wraps one element of a browser tab as a WebElement whose operations run remotely. Each public
 * method builds a request holding the instance id, tab id, element id and frame id, serializes it
 * to JSON, sends it through the web host message service and blocks until the async reply arrives.
 * Replies are read under "message" and "response", and a response string other than "complete"
 * becomes a CoreBrowserException tagged with the frame id. Element lists in a reply become new
 * elements that share this element's browser, tab, instance and frame. Click and SendKeys also
 * wait for the page to load around their request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Activities.Web.Core.CoreBrowsers;
using Activities.Web.Core.HostExchangeData;
using BR.Extensions;
using CodeContractor.JsonServices;
using EvvivioRpa.Helpers.Pipes.Services;

namespace Activities.Web.Core.CoreBrowsers
{
    /// <summary>
    /// Holds no mutable state; every operation is a fresh request and reply, so instances can be
    /// created freely for ids the host returns.
    /// </summary>
    public sealed class ChromiumCoreElement : global::Web.Core.WebElement
    {
        private readonly CoreBrowser _browser;
        private readonly int _tabId;
        private readonly long _elementId;
        private readonly long _frameId;
        public string BrowserName => _browser.BrowserName;

        /// <summary>
        /// Resolved from the Splat locator each time an element is constructed, including every
        /// child built by GetChildElementsAsync or AllAsync.
        /// </summary>
        private readonly IWebHostInstanceMessageService _webHostMessageService = Splat.Locator.Current.GetRequiredService<IWebHostInstanceMessageService>();
        private readonly string _instanceId;

        /// <summary>
        /// frameId defaults to 0, the value SendKeysAsync also sends for its load wait; child
        /// elements inherit the parent's frame id rather than taking a new one.
        /// </summary>
        public ChromiumCoreElement(CoreBrowser browser, int tabId, long elementId,
            string instanceId,
            long frameId = 0)
        {
            _browser = browser;
            _tabId = tabId;
            _elementId = elementId;
            _frameId = frameId;
            _instanceId = instanceId;
        }

        /// <summary>
        /// timeout_ms is passed both into the click request and to the page-load wait that follows,
        /// so the whole call can take up to about twice that long.
        /// </summary>
        public override void Click(int timeout_ms = 10000, CancellationToken ct = default(CancellationToken))
        {
            ClickAsync(timeout_ms, ct).TaskRunSync();
        }

        /// <summary>
        /// 5000 ms, used only by SendKeysAsync, where one token of this length bounds both of its
        /// load waits together.
        /// </summary>
        static readonly TimeSpan _waitLoadTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Cancellation comes only from the caller's token; unlike most other requests here, no
        /// 15-second token is created.
        /// </summary>
        private async Task ClickAsync(int timeout_ms, CancellationToken ct)
        {
            ElementClickFunction clickMessage = new ElementClickFunction(_instanceId, _tabId, timeout_ms)
            {
                ElementId = _elementId,
                FrameId = _frameId,
            };

            var result =
                await _webHostMessageService.SendMessageAndWaitAsync(clickMessage.ToJsonString(), _instanceId, ct);

            string? response;
            // If the response is not a string, the method returns without an error and without
            // waiting for load.
            if (result["message"]["response"].TryGetString(out response))
            {
                if (response != "complete")
                    throw new CoreBrowserException($"Frame {_frameId}: {response}");

                // Runs only after a "complete" reply, so the caller resumes once the browser has
                // also reported load, bounded by the same timeout_ms.
                await _browser.WaitLoadAsync(timeout_ms, ct);
            }
        }

        public override void Highlight(int duration_ms)
        {
            HighlightAsync(duration_ms).TaskRunSync();
        }

        private async Task HighlightAsync(int duration_ms)
        {
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            var highlightMessage =
                new ElementHighlightFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId,
                    DurationMs = duration_ms
                };

            var result = await _webHostMessageService.SendMessageAndWaitAsync(highlightMessage.ToJsonString(),
                _instanceId,
                defaultCancel.Token);

            // The host may answer with "message" itself as the string "complete"; that shape
            // counts as success before the nested fields are read.
            if (result["message"].TryGetString(out var message) && message == "complete") return;

            string? response;
            // Only a reply that carries a frameId and a string response other than "complete"
            // throws; any other shape is treated as success and returns silently.
            if (result["message"]["frameId"].HasValue &&
                result["message"]["response"].TryGetString(out response))
            {
                if (response != "complete")
                    throw new CoreBrowserException($"Frame {_frameId}: {response}");
            }
        }

        public override string GetText()
        {
            return GetTextAsync().GetTaskResultSync();
        }

        public override string GetProperty(string propertyName)
        {
            return GetPropertyAsync(propertyName).GetTaskResultSync();
        }

        /// <summary>
        /// Returns null when the reply has no frameId or the property value is not a string, and
        /// GetProperty passes that null straight to its caller.
        /// </summary>
        private async Task<string?> GetPropertyAsync(string propertyName)
        {
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            var getPropertyMessage = new ElementGetPropertyFunction(_instanceId, _tabId,
                15000)
            {
                ElementId = _elementId,
                FrameId = _frameId,
                PropertyName = propertyName
            };
            var result = await _webHostMessageService.SendMessageAndWaitAsync(getPropertyMessage.ToJsonString(), _instanceId, defaultCancel.Token);

            if (result["message"]["frameId"].HasValue &&
                result["message"]["response"]["property"].TryGetString(out var propertyValue))
            {
                return propertyValue;
            }

            return null;
        }

        private async Task<string> GetTextAsync()
        {
            ElementGetTextFunction getTextMessage = new ElementGetTextFunction(
                _instanceId, _tabId,
                15000)
            {
                ElementId = _elementId,
                FrameId = _frameId
            };

            // CancellationToken.None means only the 15000 ms inside the request bounds this call;
            // the client side never cancels.
            var result = await _webHostMessageService.SendMessageAndWaitAsync(getTextMessage.ToJsonString(),
                _instanceId,
                CancellationToken.None);

            if (result["message"]["frameId"].HasValue &&
                result["message"]["response"]["text"].TryGetString(out var text))
            {
                return text;
            }

            // A reply whose "message" is a plain string is treated as an error text from the host.
            if (result["message"].TryGetString(out var error))
            {
                throw new CoreBrowserException($"Frame {_frameId}: {error}");
            }

            // The whole reply is put into the exception so an unexpected shape can be inspected.
            throw new CoreBrowserException($"Frame {_frameId}: Unknown error. {result}");
        }

        public override void SendKeys(string text)
        {
            SendKeysAsync(text).TaskRunSync();
        }

        private async Task SendKeysAsync(string text)
        {
            // A single token serves both load waits below, so their combined duration cannot
            // exceed 5 seconds.
            using var cts = new CancellationTokenSource(_waitLoadTimeout);
            // First waits through the browser object, then sends a separate WaitLoadFunction
            // request for frame 0 before typing.
            await _browser.WaitLoadAsync((int)_waitLoadTimeout.TotalMilliseconds, cts.Token);
            var loadMessage = new WaitLoadFunction(_instanceId, _tabId,
                (int)_waitLoadTimeout.TotalMilliseconds)
            {
                FrameId = 0
            };
            var result = await _webHostMessageService.SendMessageAndWaitAsync(loadMessage.ToJsonString(), _instanceId, cts.Token);

            ElementSendKeysFunction sendMessage =
                new ElementSendKeysFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId,
                    Text = text
                };

            // The load reply is overwritten without being checked; only the send-keys reply is
            // inspected, and default means no client-side cancellation.
            result =
                await _webHostMessageService.SendMessageAndWaitAsync(sendMessage.ToJsonString(), _instanceId, default);

            string? response;
            if (result["message"]["response"].TryGetString(out response))
            {
                if (response != "complete")
                    throw new CoreBrowserException($"Frame {_frameId}: {response}");
            }
        }

        public override void SelectOption()
        {
            SelectOptionAsync().TaskRunSync();
        }

        private async Task SelectOptionAsync()
        {
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            ElementSelectOptionFunction message =
                new ElementSelectOptionFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId
                };

            var result = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), 
                _instanceId,
                defaultCancel.Token);

            string? selectResult;
            // Throws only when frameId is present and the response is a string other than
            // "complete"; every other reply is accepted.
            if (result["message"]["frameId"].HasValue &&
                result["message"]["response"].TryGetString(out selectResult) &&
                selectResult != "complete")
            {
                throw new CoreBrowserException($"Frame {_frameId}: {selectResult}");
            }
        }


        public override List<global::Web.Core.WebElement> GetChildElements()
        {
            return GetChildElementsAsync().GetTaskResultSync();
        }

        private async Task<List<global::Web.Core.WebElement>> GetChildElementsAsync()
        {
            List<global::Web.Core.WebElement> result = new List<global::Web.Core.WebElement>();
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            // The reply is read as an array of element ids.
            var message =
                new ElementGetChildElementsFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId
                };

            // The raw reply text is fetched instead of the parsed result because the response can
            // be an array, which is walked with JsonDocument.
            string response = await _webHostMessageService.SendMessageAndWaitSourceAsync(
                message.ToJsonString(), 
                _instanceId,
                defaultCancel.Token);

            using var doc = JsonDocument.Parse(response);
            // GetProperty throws KeyNotFoundException if "message" or "response" is missing,
            // before any of the branches is chosen.
            if (doc.RootElement.GetProperty("message").GetProperty("response").ValueKind == JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.GetProperty("message").GetProperty("response")
                    .EnumerateArray())
                {
                    // GetInt64 throws if an entry is not an integer that fits in a long,
                    // discarding the elements already collected.
                    long elementId = element.GetInt64();
                    result.Add(
                        new ChromiumCoreElement(_browser, _tabId, elementId, _instanceId, _frameId));
                }
            }
            else if (doc.RootElement.GetProperty("message").GetProperty("response").GetString() == "-1")
            {
            }
            else
            {
                // The full raw reply text is included in the message.
                throw new CoreBrowserException($"Frame {_frameId}: {response}");
            }

            // An empty list comes back both for an empty array and for the "-1" response, so
            // callers cannot tell the two apart.
            return result;
        }

        public override List<global::Web.Core.WebElement> All()
        {
            return AllAsync().GetTaskResultSync();
        }

        /// <summary>
        /// Same request, parse and error handling as GetChildElementsAsync; only the request type
        /// differs, so a change to one parser likely belongs in both.
        /// </summary>
        private async Task<List<global::Web.Core.WebElement>> AllAsync()
        {
            List<global::Web.Core.WebElement> result = new List<global::Web.Core.WebElement>();
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            var message =
                new ElementAllFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId
                };

            string response = await _webHostMessageService.SendMessageAndWaitSourceAsync(
                message.ToJsonString(), 
                _instanceId,
                defaultCancel.Token);

            using var doc = JsonDocument.Parse(response);
            if (doc.RootElement.GetProperty("message").GetProperty("response").ValueKind == JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.GetProperty("message").GetProperty("response")
                    .EnumerateArray())
                {
                    long elementId = element.GetInt64();
                    result.Add(
                        new ChromiumCoreElement(_browser, _tabId, elementId, _instanceId, _frameId));
                }
            }
            else if (doc.RootElement.GetProperty("message").GetProperty("response").GetString() == "-1")
            {
            }
            else
            {
                // As in GetChildElementsAsync, any response that is neither an array nor "-1" is
                // reported with the raw reply.
                throw new CoreBrowserException($"Frame {_frameId}: {response}");
            }

            return result;
        }

        public override Rectangle GetAbsolutePosition(int timeout_ms)
        {
            return GetAbsolutePositionAsync(timeout_ms).GetTaskResultSync();
        }

        private async Task<Rectangle> GetAbsolutePositionAsync(int timeoutMilliseconds)
        {
            // The caller's timeout bounds only the client-side wait; the request itself always
            // carries 15000 ms.
            using var defaultCancel = new CancellationTokenSource(timeoutMilliseconds);

            var getScreenPositionMessage =
                new ElementGetScreenPosition(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId
                };
            var result = await _webHostMessageService.SendMessageAndWaitAsync(getScreenPositionMessage.ToJsonString(), _instanceId, defaultCancel.Token);

            // The double values are truncated toward zero by the casts, so a left of 10.7 becomes
            // 10 and a width of -0.5 becomes 0; a missing field makes GetDouble fail.
            return new Rectangle(
                (int)result["message"]["response"]["left"].GetDouble(),
                (int)result["message"]["response"]["top"].GetDouble(),
                (int)result["message"]["response"]["width"].GetDouble(),
                (int)result["message"]["response"]["height"].GetDouble()
            );
        }

        public override string MemberCall(string customFunction)
        {
            return MemberCallAsync(customFunction).GetTaskResultSync();
        }

        /// <summary>
        /// customFunction is sent as it stands to be run against this element by the host.
        /// </summary>
        private async Task<string> MemberCallAsync(string customFunction)
        {
            using var defaultCancel = CreateDefaultCancellationTokenSource();
            var customFunctionMessage =
                new ElementCustomFunction(_instanceId, _tabId, 15000)
                {
                    ElementId = _elementId,
                    FrameId = _frameId,
                    ElementFunction = customFunction
                };

            var result = await _webHostMessageService.SendMessageAndWaitAsync(customFunctionMessage.ToJsonString(), 
                _instanceId,
                defaultCancel.Token);
            // A missing reply or message yields an empty string instead of an exception.
            if (result is null || result["message"] is null)
            {
                return string.Empty;
            }

            var value = result["message"]?["response"];
            var respJson = value != null ? value.ToString() : null;
            if (!string.IsNullOrEmpty(respJson))
            {
                // The response text is deserialized as a JSON string literal, so a text "\"abc\""
                // yields abc, the literal null yields empty, and a bare number such as 42 makes
                // Deserialize throw JsonException.
                var jsonString = JsonSerializer.Deserialize<string>(respJson);
                return jsonString ?? string.Empty;
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Each call gets a new 15000 ms source, disposed by the caller's using declaration; it
        /// matches the 15000 ms placed in most requests.
        /// </summary>
        private CancellationTokenSource CreateDefaultCancellationTokenSource()
        {
            return new CancellationTokenSource(15000);
        }
    }
}
