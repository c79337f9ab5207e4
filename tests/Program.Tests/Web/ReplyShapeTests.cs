/*
 * Stands in for the web host so that CoreBrowser and ChromiumCoreElement can be fed chosen reply
 * shapes. ServeAsync serves JSON-RPC on a named pipe with a unique name, and the browser is built
 * against that pipe with tab id 7. Each call arrives in ExecuteFunctionAsync, which records it in
 * _sent and answers with _replies for its "function" field, or "{}" if none is set. xUnit creates
 * a new instance for each test, so each test gets its own pipe, server and browser, and Dispose
 * cancels the serve loop.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Activities.Web.Core.CoreBrowsers;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Web.Core;
using Xunit;

namespace Program.Tests.Web;

/// <summary>
/// The reply shapes that CoreBrowser and ChromiumCoreElement read, answered by a web host that
/// gives each function the reply the test sets for it.
/// </summary>
[Collection(WebHostCollection.Name)]
public sealed class ReplyShapeTests : IDisposable
{
    /// <summary>
    /// Formatting the GUID with "N" gives each instance a pipe name that no other test uses.
    /// </summary>
    private readonly string _pipe = "shape_" + Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, string> _replies = new();
    private readonly List<JObject> _sent = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly ChromeCoreBrowser _browser;

    public ReplyShapeTests(WebHostFixture web)
    {
        // The server loop starts without being awaited, before the browser connects. The
        // constructor then blocks on BuildAsync with Result.
        _ = ServeAsync();
        _browser = (ChromeCoreBrowser)CoreBrowserBuilder.Instance.UseChrome().SetTabId(7).UseWebHostId(_pipe).BuildAsync().Result;
    }

    public void Dispose() => _stop.Cancel();

    /// <summary>
    /// JsonRpc.Attach exposes this public method to the browser. The reply is looked up by the
    /// request's "function" name.
    /// </summary>
    public Task<string> ExecuteFunctionAsync(string functionJson)
    {
        var function = JObject.Parse(functionJson);
        _sent.Add(function);
        return Task.FromResult(_replies.GetValueOrDefault((string)function["function"]!, "{}"));
    }

    [Fact]
    public void FoundElementsComeFromEveryFrameAndAStatusMeansNone()
    {
        // Frame 0 yields two ids, frame 2 answers "-1" for none, and frame 3 yields one id, for a
        // total of 2 + 0 + 1 = 3.
        _replies["findElements"] = """{"message":[{"message":{"frameId":0,"response":{"0":4,"1":5}}},{"message":{"frameId":2,"response":"-1"}},{"message":{"frameId":3,"response":{"0":6}}}]}""";
        Assert.Equal(3, _browser.FindElements("p", ElementSearchBy.XPath, 100, () => { }).Count);

        // A string message of "complete" means no elements, while any other string becomes the
        // exception's message.
        _replies["findElements"] = """{"message":"complete"}""";
        Assert.Empty(_browser.FindElements("p", ElementSearchBy.XPath, 100, () => { }));

        _replies["findElements"] = """{"message":"Bad path"}""";
        Assert.Equal("Bad path", Assert.Throws<CoreBrowserException>(() => _browser.FindElements("p", ElementSearchBy.XPath, 100, () => { })).Message);

        // FindElement also waits for the page to load, so waitLoad needs a reply. A findElement
        // reply of -1 gives null.
        _replies["waitLoad"] = """{"message":{"frameId":0,"response":"complete"}}""";
        _replies["findElement"] = """{"message":-1}""";
        Assert.Null(_browser.FindElement("p", ElementSearchBy.Id, 100, () => { }));
    }

    [Fact]
    public void ScriptsAreWrappedAndTheirErrorsRaised()
    {
        // The verbatim C# text return '\d' is sent with the backslash doubled, inside a wrapping
        // function func(). A reply with haveError set raises its text.
        _replies["executeJSCode"] = """{"message":{"frameId":0,"response":{"haveError":true,"text":"Boom"}}}""";
        Assert.Equal("Boom", Assert.Throws<CoreBrowserException>(() => _browser.ExecuteJSCode(@"return '\d'", 1000)).Message);
        Assert.StartsWith(@"function func(){ return '\\d'", (string)_sent[^1]["code"]!);

        // Without an error and without text, the result is an empty string. A bare "complete"
        // message raises a fixed error instead.
        _replies["executeJSCode"] = """{"message":{"frameId":0,"response":{"haveError":false}}}""";
        Assert.Equal("", _browser.ExecuteJSCode("1", 1000));

        _replies["executeJSCode"] = """{"message":"complete"}""";
        Assert.Equal("Error executing JS code.", Assert.Throws<CoreBrowserException>(() => _browser.ExecuteJSCode("1", 1000)).Message);
    }

    [Fact]
    public void EveryFrameMustHaveLoadedAndAnUnknownTabKeepsTheCurrentOne()
    {
        // The page reports complete, but frame 1 is still loading, so waiting with a 1000 ms limit
        // throws.
        _replies["waitLoad"] = """{"version":"1","message":{"frameId":0,"response":"complete"}}""";
        _replies["waitAllFrames"] = """{"message":[{"message":{"frameId":0,"response":"complete"}},{"message":{"frameId":1,"response":"loading"}}]}""";
        Assert.Throws<InvalidOperationException>(() => _browser.WaitLoad(default, 1000));

        // A tab id of -1 from the lookup makes the switch throw, and the browser stays on tab 7.
        // Because no reply is set for listing tabs, the default "{}" gives an empty list.
        _replies["getTabIdByTabHeader"] = """{"message":-1}""";
        Assert.Throws<InvalidOperationException>(() => _browser.SwitchToTab("None"));
        Assert.Equal(7, _browser.TabId);
        Assert.Empty(_browser.GetOpenedTabs());
    }

    [Fact]
    public void AnElementReportsTheErrorsOfItsFrame()
    {
        // The test shows that the third argument is sent as elementId and that the fifth appears
        // in error messages as "Frame 2".
        var element = new ChromiumCoreElement(_browser, 7, 3, _pipe, 2);
        // A bare string message, or a response string inside the frame object, is raised with its
        // frame number in front.
        _replies["element_getText"] = """{"message":"Gone"}""";
        Assert.Equal("Frame 2: Gone", Assert.Throws<CoreBrowserException>(() => element.GetText()).Message);

        _replies["element_click"] = """{"message":{"frameId":2,"response":"Covered"}}""";
        Assert.Equal("Frame 2: Covered", Assert.Throws<CoreBrowserException>(() => element.Click(1000)).Message);

        // A "-1" response gives no child elements.
        _replies["element_getChildElements"] = """{"message":{"frameId":2,"response":"-1"}}""";
        Assert.Empty(element.GetChildElements());
        Assert.Equal(3, (long)_sent[^1]["elementId"]!);

        // MemberCall goes through element_custom_function. GetProperty has no reply set, so the
        // default "{}" gives null.
        _replies["element_custom_function"] = """{"message":{"frameId":2,"response":"done"}}""";
        Assert.Equal("done", element.MemberCall("Focus"));
        Assert.Null(element.GetProperty("value"));
    }

    /// <summary>
    /// Each pass creates a new server instance, waits for a client and attaches JSON-RPC to it,
    /// then loops to accept the next client. Cancelling _stop makes WaitForConnectionAsync throw,
    /// which ends the discarded task.
    /// </summary>
    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(_pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(_stop.Token);
            JsonRpc.Attach(server, this);
        }
    }
}
