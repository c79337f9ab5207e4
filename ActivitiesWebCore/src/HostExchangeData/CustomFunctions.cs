/*
 * Defines the request types, one subclass per fixed Function string, each turned into message text
 * by the inherited ToJsonString. Every type takes the same pipe name, tab id and timeout
 * constructor arguments and passes them unchanged to the base. The properties a type adds go into
 * the same JSON object under the keys named by their attributes. Callers build an instance, set
 * those properties and then serialize it, as the element selector does with its start, check and
 * stop requests.
 */
using Newtonsoft.Json;

namespace Activities.Web.Core.HostExchangeData
{
    /// <summary>
    /// The smallest shape: it adds no fields, so with default Newtonsoft settings its JSON holds
    /// only the function string, tabId, PipeName and TimeoutMs.
    /// </summary>
    internal class PingFunction : AbstractFunction
    {
        /// <summary>
        /// The override is read-only, so no instance can be pointed at another function by setting
        /// a property.
        /// </summary>
        public override string Function => "ping";

        /// <summary>
        /// The null-forgiving operator only silences the nullable warning; a null pipeName is
        /// stored as a null PipeName and serialized as null.
        /// </summary>
        public PingFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class CheckVersionFunction : AbstractFunction
    {
        public override string Function => "checkVersion";

        public CheckVersionFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    // used for the recorder

    internal class StartEventCatcherFunction : AbstractFunction
    {
        /// <summary>
        /// Sent once by the element selector before its polling loop, with CalledFromRecorder
        /// copied from Start's argument.
        /// </summary>
        public override string Function => "startEventCatcher";

        [JsonProperty("calledFromRecorder")]
        public bool CalledFromRecorder { get; set; }

        public StartEventCatcherFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }

    }

    internal class StopEventCatcherFunction : AbstractFunction
    {
        /// <summary>
        /// Sent from the selector's finally block with the same CalledFromRecorder value as the
        /// matching start request.
        /// </summary>
        public override string Function => "stopEventCatcher";

        [JsonProperty("calledFromRecorder")]
        public bool CalledFromRecorder { get; set; }

        public StopEventCatcherFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class CheckForEventFunction : AbstractFunction
    {
        public override string Function => "checkForEvent";

        /// <summary>
        /// Filled from ChromiumEventCatcher.LCtrlPressed on each poll, so every check request
        /// carries the key state from when it was built; false when left unset.
        /// </summary>
        [JsonProperty("lCtrlPressed")]
        public bool LCtrlPressed { get; set; }

        public CheckForEventFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class CreateWindowFunction : AbstractFunction
    {
        public override string Function => "createWindow";

        public CreateWindowFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class GetActiveInfoFunction : AbstractFunction
    {
        public override string Function => "getActiveInfo";

        public GetActiveInfoFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class GetUrlFunction : AbstractFunction
    {
        public override string Function => "getURL";

        public GetUrlFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class NavigateFunction : AbstractFunction
    {
        public override string Function => "navigate";

        /// <summary>
        /// A null Url is still written, as "url": null, because Newtonsoft includes null values by
        /// default.
        /// </summary>
        [JsonProperty("url")]
        public string? Url { get; set; }

        public NavigateFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// Like GetUrlFunction, sends no url field; NavigateFunction is the only type here that carries
    /// one.
    /// </summary>
    internal class CheckUrlFunction : AbstractFunction
    {
        public override string Function => "checkUrl";

        public CheckUrlFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// Like GoForwardFunction and RefreshPageFunction below, adds nothing to the inherited
    /// properties.
    /// </summary>
    internal class GoBackFunction : AbstractFunction
    {
        public override string Function => "goBack";

        public GoBackFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class GoForwardFunction : AbstractFunction
    {
        public override string Function => "goForward";

        public GoForwardFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class RefreshPageFunction : AbstractFunction
    {
        public override string Function => "refreshPage";

        public RefreshPageFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class WaitLoadFunction : AbstractFunction
    {
        public override string Function => "waitLoad";

        /// <summary>
        /// A long that defaults to 0, so an unset frame id is sent as 0 rather than left out.
        /// </summary>
        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        public WaitLoadFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class WaitAllFramesFunction : AbstractFunction
    {
        public override string Function => "waitAllFrames";

        /// <summary>
        /// Serialized as timeout_ms next to the inherited TimeoutMs, and the two are separate
        /// values: new WaitAllFramesFunction("p", 0, 1000) { WaitTimeout = 5000 } sends 5000 under
        /// timeout_ms and 1000 under TimeoutMs.
        /// </summary>
        [JsonProperty("timeout_ms")]
        public int WaitTimeout { get; set; }

        public WaitAllFramesFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class CloseFunction : AbstractFunction
    {
        public override string Function => "close";

        public CloseFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ExecuteJsCodeFunction : AbstractFunction
    {
        public override string Function => "executeJSCode";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        /// <summary>
        /// Written into the JSON as an escaped string, so quotes and line breaks in the script need
        /// no extra handling by the caller.
        /// </summary>
        [JsonProperty("code")]
        public string? JsCode { get; set; }

        public ExecuteJsCodeFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class GetHtmlFunction : AbstractFunction
    {
        public override string Function => "getHTML";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        public GetHtmlFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// Carries the same fields as GetHtmlFunction; only the function string differs.
    /// </summary>
    internal sealed class GetFramesHtmlFunction : AbstractFunction
    {
        public override string Function => "getFramesHtml";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        public GetFramesHtmlFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// Clone uses MemberwiseClone, so a cloned FindElementFunction keeps Path, SearchBy and
    /// SearchTimeout and only receives the new pipe name.
    /// </summary>
    internal class FindElementFunction : AbstractFunction
    {
        public override string Function => "findElement";

        [JsonProperty("path")]
        public string? Path { get; set; }

        /// <summary>
        /// A free string; nothing here limits SearchBy to particular values.
        /// </summary>
        [JsonProperty("searchBy")]
        public string? SearchBy { get; set; }

        /// <summary>
        /// As in WaitAllFramesFunction, this timeout_ms is independent of the inherited TimeoutMs
        /// and defaults to 0 when not set.
        /// </summary>
        [JsonProperty("timeout_ms")]
        public int SearchTimeout { get; set; }

        public FindElementFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// The same shape as FindElementFunction; only the function string tells the two requests
    /// apart.
    /// </summary>
    internal class FindElementsFunction : AbstractFunction
    {
        public override string Function => "findElements";

        [JsonProperty("path")]
        public string? Path { get; set; }

        [JsonProperty("searchBy")]
        public string? SearchBy { get; set; }

        [JsonProperty("timeout_ms")]
        public int SearchTimeout { get; set; }

        public FindElementsFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class GetTabIdByTabHeaderFunction : AbstractFunction
    {
        public override string Function => "getTabIdByTabHeader";

        /// <summary>
        /// Left null unless set, in which case the JSON carries tabHeader as null.
        /// </summary>
        [JsonProperty("tabHeader")]
        public string? TabHeader { get; set; }

        public GetTabIdByTabHeaderFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class CreateTabFunction : AbstractFunction
    {
        public override string Function => "tab_createTab";

        public CreateTabFunction(string? pipeName, int tabId = 0, int timeoutMs = 0) : base(pipeName!, tabId, timeoutMs) { }
    }

    internal sealed class GetTabIdByTabUrlFunction : AbstractFunction
    {
        public override string Function => "getTabIdByTabUrl";

        [JsonProperty("tabUrl")]
        public string? TabUrl { get; set; }

        /// <summary>
        /// Defaults to false, so an ExactMatch that is never set is sent as false.
        /// </summary>
        [JsonProperty("exactMatch")]
        public bool ExactMatch { get; set; }

        public GetTabIdByTabUrlFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class TabGetActiveTabsFunction : AbstractFunction
    {
        public override string Function => "tab_getActiveTabs";

        public TabGetActiveTabsFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// The element requests from here on all share the frameId and elementId pair, both long and
    /// both sent as 0 when unset; each adds at most one further field.
    /// </summary>
    internal class ElementClickFunction : AbstractFunction
    {
        public override string Function => "element_click";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementClickFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementHighlightFunction : AbstractFunction
    {
        public override string Function => "element_highlight";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        /// <summary>
        /// For example, new ElementHighlightFunction("p", 2, 1000) { ElementId = 15, DurationMs =
        /// 500 } serializes with tabId 2, frameId 0, elementId 15, duration_ms 500, PipeName p and
        /// TimeoutMs 1000.
        /// </summary>
        [JsonProperty("duration_ms")]
        public int DurationMs { get; set; }

        public ElementHighlightFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementGetTextFunction : AbstractFunction
    {
        public override string Function => "element_getText";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementGetTextFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementGetPropertyFunction : AbstractFunction
    {
        public override string Function => "element_getProperty";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        /// <summary>
        /// A plain string passed through as written; a null PropertyName is sent as null rather
        /// than dropped.
        /// </summary>
        [JsonProperty("propertyName")]
        public string? PropertyName { get; set; }

        public ElementGetPropertyFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementSendKeysFunction : AbstractFunction
    {
        public override string Function => "element_sendKeys";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        /// <summary>
        /// Sent as one JSON string value, with quotes and control characters escaped by Newtonsoft.
        /// </summary>
        [JsonProperty("text")]
        public string? Text { get; set; }

        public ElementSendKeysFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementSelectOptionFunction : AbstractFunction
    {
        public override string Function => "element_selectOption";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementSelectOptionFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementGetChildElementsFunction : AbstractFunction
    {
        public override string Function => "element_getChildElements";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementGetChildElementsFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementAllFunction : AbstractFunction
    {
        public override string Function => "element_all";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementAllFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    internal class ElementCustomFunction : AbstractFunction
    {
        public override string Function => "element_custom_function";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        /// <summary>
        /// Sent as elementFunction beside the element pair; like other unset strings, it is written
        /// as null.
        /// </summary>
        [JsonProperty("elementFunction")]
        public string? ElementFunction { get; set; }

        public ElementCustomFunction(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }

    /// <summary>
    /// Carries only the element pair, so apart from its function string its JSON matches that of
    /// the click, get-text, select-option, child-elements and all requests.
    /// </summary>
    internal class ElementGetScreenPosition : AbstractFunction
    {
        public override string Function => "get_screen_position";

        [JsonProperty("frameId")]
        public long FrameId { get; set; }

        [JsonProperty("elementId")]
        public long ElementId { get; set; }

        public ElementGetScreenPosition(string? pipeName, int tabId = 0, int timeoutMs = 0)
            : base(pipeName!, tabId, timeoutMs) { }
    }
}
