// Part of the web host stand-in (see Program.cs): what the extension does for each function JSON
// that the browser classes send, answered in the shapes they read.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PuppeteerSharp;

namespace WebHost;

public sealed class Functions
{
    private const string Version = "1.0";

    /// <summary>
    /// The elements found in a frame are kept in that frame, under ids that start at 1.
    /// </summary>
    private const string Elements = @"(window.__webHost ??= { elements: [null],
        id(element) { let i = this.elements.indexOf(element); return i < 0 ? this.elements.push(element) - 1 : i; },
        get(id) { const e = this.elements[id]; if (!e || !e.isConnected) throw new Error('The element ' + id + ' is not on the page.'); return e; },
        find(by, path) {
            if (by === 'Id') { const e = document.getElementById(path); return e ? [e] : []; }
            if (by === 'Class') return [...document.getElementsByClassName(path)];
            if (by === 'Name') return [...document.getElementsByName(path)];
            const r = document.evaluate(path, document, null, XPathResult.ORDERED_NODE_SNAPSHOT_TYPE, null), found = [];
            for (let i = 0; i < r.snapshotLength; i++) if (r.snapshotItem(i).nodeType === 1) found.push(r.snapshotItem(i));
            return found;
        } })";

    /// <summary>
    /// The element picker: each click, each typing (once it pauses) and each new document is sent
    /// to the web host, which keeps it until checkForEvent asks.
    /// </summary>
    private const string Catcher = @"(() => { if (window.__webHostCatcher) return; window.__webHostCatcher = true;
        const path = (e, relative) => { let p = '';
            for (; e && e.nodeType === 1; e = e.parentElement) {
                if (relative && e.id) return `//*[@id='${e.id}']` + p;
                let i = 1; for (let s = e.previousElementSibling; s; s = s.previousElementSibling) if (s.nodeName === e.nodeName) i++;
                p = '/' + e.nodeName.toLowerCase() + '[' + i + ']' + p; }
            return p; };
        const send = (eventType, e, keys) => window.__webHostEvent({ eventType, url: location.href, elementId: e.id, elementClass: e.getAttribute('class'),
            elementName: e.getAttribute('name'), fullHtml: document.documentElement.outerHTML, xPathToElement: path(e, true), absoluteXPathToElement: path(e, false), keys });
        let typing;
        document.addEventListener('click', ev => send('ClickElement', ev.target), true);
        document.addEventListener('input', ev => { clearTimeout(typing); typing = setTimeout(() => send('TypeInto', ev.target, ev.target.value), 100); }, true);
        if (document.readyState === 'loading') window.__webHostEvent({ eventType: 'Navigation', url: location.href });
    })()";

    private readonly Task<Tabs> _tabs;
    private readonly Queue<JsonNode> _events = new();
    private readonly HashSet<IPage> _pagesCaught = new();
    private bool _catching;

    internal Functions(Task<Tabs> tabs)
    {
        _tabs = tabs;
    }

    public async Task<string> ExecuteFunctionAsync(string functionJson, CancellationToken cancellationToken)
    {
        var function = JsonNode.Parse(functionJson)!.AsObject();
        var tabs = await _tabs.WaitAsync(cancellationToken);
        var timeout = (int?)function["TimeoutMs"] is > 0 and var ms ? ms : 15000;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cancel.CancelAfter(timeout);
        JsonNode? reply;
        try
        {
            reply = await RunAsync(tabs, (string)function["function"]!, function, timeout, cancel.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            reply = new JsonObject { ["message"] = ex.Message };
        }

        reply!["version"] = Version;
        return reply.ToJsonString();
    }

    private async Task<JsonObject> RunAsync(Tabs tabs, string name, JsonObject function, int timeout, CancellationToken ct)
    {
        var tabId = (int?)function["tabId"] ?? 0;
        var frameId = (long?)function["frameId"] ?? 0;
        var elementId = (long?)function["elementId"] ?? 0;
        var navigation = new NavigationOptions { Timeout = timeout };
        switch (name)
        {
            case "ping":
            case "checkVersion":
                return Message(Version);
            case "getActiveInfo":
                var active = tabs.Get(0);
                return new JsonObject { ["tabId"] = tabs.ActiveId, ["message"] = new JsonObject { ["url"] = active.Url, ["title"] = await TitleAsync(active) } };
            case "createWindow":
            case "tab_createTab":
                return new JsonObject { ["tabId"] = await tabs.NewAsync((string?)function["url"]), ["message"] = "complete" };
            case "getURL":
                return Message(new JsonObject { ["url"] = tabs.Get(tabId).Url });
            case "navigate":
                var url = Regex.Replace((string)function["url"]!, @"\\(.)", "$1");
                await tabs.Get(tabId).GoToAsync(url, navigation);
                return Message("complete");
            case "goBack":
                await tabs.Get(tabId).GoBackAsync(navigation);
                return Message(new JsonObject { ["response"] = "complete" });
            case "goForward":
                await tabs.Get(tabId).GoForwardAsync(navigation);
                return Message(new JsonObject { ["response"] = "complete" });
            case "refreshPage":
                await tabs.Get(tabId).ReloadAsync(timeout);
                return Message("complete");
            case "checkUrl":
            case "waitLoad":
                return Message(new JsonObject { ["frameId"] = frameId, ["response"] = await WaitCompleteAsync(tabs.Frame(tabs.Get(tabId), frameId), ct) });
            case "waitAllFrames":
                var states = new JsonArray();
                foreach (var frame in tabs.Get(tabId).Frames)
                {
                    states.Add(Message(new JsonObject { ["frameId"] = tabs.FrameId(frame), ["response"] = await WaitCompleteAsync(frame, ct) }));
                }

                return Message(states);
            case "close":
                await tabs.Get(tabId).CloseAsync();
                return Message("complete");
            case "executeJSCode":
                var code = ((string)function["code"]!).Replace(@"\\", @"\");
                return InFrame(frameId, await EvaluateAsync(tabs, tabId, frameId, @"code => { try { const r = (0, eval)(code);
                    return { haveError: false, text: r === undefined || r === null ? null : typeof r === 'string' ? r : JSON.stringify(r) }; }
                    catch (e) { return { haveError: true, text: String(e) }; } }", code));
            case "getHTML":
                return Message(new JsonObject { ["frameId"] = frameId, ["html"] = await EvaluateAsync(tabs, tabId, frameId, "() => document.documentElement.outerHTML") });
            case "getFramesHtml":
                var ids = new JsonObject();
                var frames = new JsonArray();
                foreach (var frame in tabs.Get(tabId).Frames)
                {
                    ids[tabs.FrameId(frame).ToString()] = frame.Url;
                    frames.Add(await frame.EvaluateFunctionAsync<string>("() => document.documentElement.outerHTML"));
                }

                return Message(new JsonObject { ["frameId"] = ids, ["totalFramesCount"] = frames.Count, ["frames"] = frames });
            case "findElement":
            case "findElements":
                return await FindAsync(tabs, tabId, function, name == "findElement", ct);
            case "getTabIdByTabHeader":
            case "getTabIdByTabUrl":
                var wanted = (string?)function["tabHeader"] ?? (string)function["tabUrl"]!;
                var exact = name == "getTabIdByTabHeader" || (bool?)function["exactMatch"] == true;
                foreach (var (id, page) in tabs.All)
                {
                    var text = name == "getTabIdByTabHeader" ? await TitleAsync(page) : page.Url;
                    if (exact ? text == wanted || text.TrimEnd('/') == wanted.TrimEnd('/') : text.Contains(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        await tabs.ActivateAsync(id);
                        return Message(id);
                    }
                }

                return Message(-1);
            case "tab_getActiveTabs":
                var list = new JsonArray();
                foreach (var (id, page) in tabs.All)
                {
                    list.Add(new JsonObject { ["tabId"] = id, ["title"] = await TitleAsync(page), ["url"] = page.Url });
                }

                return Message(list.ToJsonString());
            case "element_click":
                var clicked = await HandleAsync(tabs, tabId, frameId, elementId);
                await tabs.ActivateAsync(tabId);
                try
                {
                    await clicked.ClickAsync().WaitAsync(ct);
                }
                catch (PuppeteerException)
                {
                    await clicked.EvaluateFunctionAsync("e => e.click()");
                }

                await Task.Delay(300, ct);
                return InFrame(frameId, "complete");
            case "element_highlight":
                return InFrame(frameId, await OnElementAsync(tabs, tabId, frameId, elementId, @"(e, ms) => { const old = e.style.outline;
                    e.style.outline = '2px solid red'; setTimeout(() => e.style.outline = old, ms); return 'complete'; }", (int?)function["duration_ms"] ?? 1000));
            case "element_getText":
                return InFrame(frameId, new JsonObject { ["text"] = await OnElementAsync(tabs, tabId, frameId, elementId,
                    "e => e instanceof HTMLInputElement || e instanceof HTMLTextAreaElement || e instanceof HTMLSelectElement ? e.value : e.innerText ?? e.textContent") });
            case "element_getProperty":
                return InFrame(frameId, new JsonObject { ["property"] = await OnElementAsync(tabs, tabId, frameId, elementId,
                    "(e, name) => { const v = e[name] === undefined ? e.getAttribute(name) : e[name]; return v === null || v === undefined ? null : String(v); }", (string)function["propertyName"]!) });
            case "element_sendKeys":
                var input = await HandleAsync(tabs, tabId, frameId, elementId);
                await tabs.ActivateAsync(tabId);
                await input.FocusAsync();
                await tabs.Get(tabId).Keyboard.TypeAsync((string?)function["text"] ?? string.Empty);
                return InFrame(frameId, "complete");
            case "element_selectOption":
                return InFrame(frameId, await OnElementAsync(tabs, tabId, frameId, elementId, @"e => { if (!(e instanceof HTMLOptionElement)) return 'The element is not an option.';
                    e.selected = true; const s = e.closest('select'); s?.dispatchEvent(new Event('input', { bubbles: true }));
                    s?.dispatchEvent(new Event('change', { bubbles: true })); return 'complete'; }"));
            case "element_getChildElements":
                return InFrame(frameId, await OnElementAsync(tabs, tabId, frameId, elementId, "e => [...e.children].map(c => window.__webHost.id(c))"));
            case "element_all":
                return InFrame(frameId, await OnElementAsync(tabs, tabId, frameId, elementId, "e => [...e.querySelectorAll('*')].map(c => window.__webHost.id(c))"));
            case "get_screen_position":
                var box = await (await HandleAsync(tabs, tabId, frameId, elementId)).BoundingBoxAsync();
                // The browser is headless, so these screen and window sizes belong to a virtual
                // window, unlike a real browser whose window sits on the desktop.
                var window = await tabs.Get(tabId).EvaluateFunctionAsync<JsonElement>("() => [screenX + outerWidth - innerWidth, screenY + outerHeight - innerHeight]");
                return InFrame(frameId, new JsonObject
                {
                    ["left"] = (double)(box?.X ?? 0) + window[0].GetDouble(), ["top"] = (double)(box?.Y ?? 0) + window[1].GetDouble(),
                    ["width"] = (double)(box?.Width ?? 0), ["height"] = (double)(box?.Height ?? 0),
                });
            case "element_custom_function":
                try
                {
                    return InFrame(frameId, await OnElementAsync(tabs, tabId, frameId, elementId, @"async (e, member) => { const name = member[0].toLowerCase() + member.slice(1);
                        if (typeof e[name] !== 'function') throw new Error('The element has no member ' + member + '.');
                        const r = await e[name](); return r === undefined || r === null ? '' : typeof r === 'object' ? JSON.stringify(r) : String(r); }", (string)function["elementFunction"]!));
                }
                catch (EvaluationFailedException ex)
                {
                    return InFrame(frameId, new JsonObject { ["error"] = ex.Message });
                }
            case "startEventCatcher":
                _catching = true;
                foreach (var (_, page) in tabs.All.Where(tab => _pagesCaught.Add(tab.page)))
                {
                    await page.ExposeFunctionAsync<JsonElement, bool>("__webHostEvent", Catch);
                    await page.EvaluateExpressionOnNewDocumentAsync(Catcher);
                    foreach (var frame in page.Frames)
                    {
                        await frame.EvaluateExpressionAsync(Catcher);
                    }
                }

                return Message("complete");
            case "checkForEvent":
                lock (_events)
                {
                    return Message(_events.Count > 0 ? _events.Dequeue() : new JsonObject());
                }
            case "stopEventCatcher":
                lock (_events)
                {
                    _catching = false;
                    _events.Clear();
                }

                return Message("complete");
            default:
                return Message($"The function '{name}' is unknown.");
        }
    }

    private bool Catch(JsonElement e)
    {
        lock (_events)
        {
            if (_catching)
            {
                _events.Enqueue(JsonNode.Parse(e.GetRawText())!);
            }

            return true;
        }
    }

    /// <summary>
    /// Looks in every frame until something is found or the search time is over. findElement
    /// answers the first element; findElements answers the ids found in each frame.
    /// </summary>
    private static async Task<JsonObject> FindAsync(Tabs tabs, int tabId, JsonObject function, bool first, CancellationToken ct)
    {
        var until = DateTime.UtcNow.AddMilliseconds((int?)function["timeout_ms"] ?? 0);
        while (true)
        {
            var found = new JsonArray();
            foreach (var frame in tabs.Get(tabId).Frames)
            {
                JsonElement ids;
                try
                {
                    ids = await frame.EvaluateFunctionAsync<JsonElement>($"(by, path) => {Elements}.find(by, path).map(e => window.__webHost.id(e))",
                        (string)function["searchBy"]!, (string)function["path"]!);
                }
                catch (PuppeteerException ex) when (ex.Message.Contains("context") || ex.Message.Contains("detached"))
                {
                    continue;
                }

                if (first && ids.GetArrayLength() > 0)
                {
                    return Message(new JsonObject { ["elementId"] = ids[0].GetInt64(), ["frameId"] = tabs.FrameId(frame) });
                }

                var response = new JsonObject();
                foreach (var id in ids.EnumerateArray())
                {
                    response[response.Count.ToString()] = id.GetInt64();
                }

                found.Add(Message(new JsonObject { ["frameId"] = tabs.FrameId(frame), ["response"] = response }));
            }

            if (found.Any(frame => frame!["message"]!["response"]!.AsObject().Count > 0))
            {
                return Message(found);
            }

            if (DateTime.UtcNow >= until)
            {
                return first ? Message(-1) : Message("-1");
            }

            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// Waits until the frame's document has loaded, and answers its ready state.
    /// </summary>
    private static async Task<string> WaitCompleteAsync(IFrame frame, CancellationToken ct)
    {
        var state = "loading";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                state = await frame.EvaluateFunctionAsync<string>("() => document.readyState");
            }
            catch (PuppeteerException)
            {
            }

            if (state == "complete")
            {
                break;
            }

            await Task.Delay(100, CancellationToken.None);
        }

        return state;
    }

    private static async Task<JsonNode?> EvaluateAsync(Tabs tabs, int tabId, long frameId, string script, params object[] args)
    {
        var frame = tabs.Frame(tabs.Get(tabId), frameId);
        return JsonNode.Parse((await frame.EvaluateFunctionAsync<JsonElement>(script, args)).GetRawText());
    }

    private static Task<JsonNode?> OnElementAsync(Tabs tabs, int tabId, long frameId, long elementId, string script, params object[] args)
    {
        return EvaluateAsync(tabs, tabId, frameId, $"(id, ...args) => ({script})({Elements}.get(id), ...args)", new object[] { elementId }.Concat(args).ToArray());
    }

    private static async Task<IElementHandle> HandleAsync(Tabs tabs, int tabId, long frameId, long elementId)
    {
        var frame = tabs.Frame(tabs.Get(tabId), frameId);
        return (IElementHandle)await frame.EvaluateFunctionHandleAsync($"id => {Elements}.get(id)", elementId);
    }

    private static async Task<string> TitleAsync(IPage page)
    {
        var title = await page.GetTitleAsync();
        return string.IsNullOrEmpty(title) ? page.Url : title;
    }

    private static JsonObject Message(JsonNode? message) => new() { ["message"] = message };

    private static JsonObject InFrame(long frameId, JsonNode? response) => Message(new JsonObject { ["frameId"] = frameId, ["response"] = response });
}
