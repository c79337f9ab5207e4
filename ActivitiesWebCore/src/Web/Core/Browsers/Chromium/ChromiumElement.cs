using System.Drawing;
using System.Text.Json;
using Activities.Web.Core.CoreBrowsers;
using Activities.Web.Core.HostExchangeData;
using CodeContractor.JsonServices;

namespace Web.Core.Browsers.Chromium
{
    /// <summary>
    /// An element found by a ChromiumBrowser, reached through the browser's pipe and tab.
    /// </summary>
    public sealed class ChromiumElement : WebElement
    {
        /// <summary>
        /// Only the ids are kept. The pipe and tab are read from the browser on each call, so after
        /// SwitchToTab this element is addressed in the new tab.
        /// </summary>
        private readonly ChromiumBrowser _browser;
        private readonly long _elementId;
        private readonly long _frameId;

        public ChromiumElement(ChromiumBrowser browser, long elementId, long frameId)
        {
            _browser = browser;
            _elementId = elementId;
            _frameId = frameId;
        }

        public override void Click(int timeout_ms = 10000, CancellationToken ct = default)
        {
            // The host and the pipe wait both get timeout_ms, and the click then waits for the
            // page load.
            ChromiumBrowser.CheckComplete(Send(new ElementClickFunction(_browser.CurrentPipeName, _browser.TabId, timeout_ms) { ElementId = _elementId, FrameId = _frameId }, timeout_ms)["response"]);
            _browser.WaitLoad(ct, timeout_ms);
        }

        public override void Highlight(int duration_ms)
        {
            Send(new ElementHighlightFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId, DurationMs = duration_ms });
        }

        public override string GetText()
        {
            return Send(new ElementGetTextFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId })["response"]["text"].GetString();
        }

        public override string GetProperty(string propertyName)
        {
            return Send(new ElementGetPropertyFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId, PropertyName = propertyName })["response"]["property"].GetString();
        }

        public override void SendKeys(string text)
        {
            ChromiumBrowser.CheckComplete(Send(new ElementSendKeysFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId, Text = text })["response"]);
        }

        public override void SelectOption()
        {
            ChromiumBrowser.CheckComplete(Send(new ElementSelectOptionFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId })["response"]);
        }

        public override List<WebElement> GetChildElements()
        {
            return Elements(new ElementGetChildElementsFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId });
        }

        public override List<WebElement> All()
        {
            return Elements(new ElementAllFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId });
        }

        public override Rectangle GetAbsolutePosition(int timeout_ms)
        {
            var response = Send(new ElementGetScreenPosition(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId }, timeout_ms)["response"];
            // The doubles are truncated toward zero, so 10.7 becomes 10.
            return new Rectangle((int)response["left"].GetDouble(), (int)response["top"].GetDouble(), (int)response["width"].GetDouble(), (int)response["height"].GetDouble());
        }

        public override string MemberCall(string customFunction)
        {
            var response = Send(new ElementCustomFunction(_browser.CurrentPipeName, _browser.TabId) { ElementId = _elementId, FrameId = _frameId, ElementFunction = customFunction })["response"];
            // No response gives an empty string.
            return response.HasValue ? JsonSerializer.Deserialize<string>(response.ToString()) ?? string.Empty : string.Empty;
        }

        private List<WebElement> Elements(AbstractFunction function)
        {
            var response = Send(function)["response"];
            // A response of "-1" means no elements.
            if (!response.HasValue || response.GetString() == "-1")
            {
                return new List<WebElement>();
            }

            // Child elements keep this element's frame id.
            return JsonSerializer.Deserialize<long[]>(response.ToString())!.Select(id => (WebElement)new ChromiumElement(_browser, id, _frameId)).ToList();
        }

        /// <summary>
        /// Sends the function for this element and returns the message of the reply.
        /// </summary>
        private JsonObject Send(AbstractFunction function, int timeoutMilliseconds = 15000)
        {
            // Element replies nest under message, so callers index response below it.
            return _browser.Send(function, timeoutMilliseconds)["message"];
        }
    }
}
