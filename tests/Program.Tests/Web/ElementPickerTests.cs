/*
 * Tests the element picker and the XPath settings it feeds. CoreBrowserElementSelector is started
 * for Chrome, and the test waits until the page reports the catcher flag. Typing and clicking in
 * the shared browser then arrive as CatchEventArgs on selector.Events, and NextAsync skips events
 * of other types. The clicked event's HTML and paths are turned into XPath settings that must find
 * the link again. A recording wrapper around IWebHostMessageService, swapped in through Splat's
 * Locator, shows that disposing the picker stops its messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Activities.Web.Core.EventCatcher;
using BR.Extensions;
using CodeContractor.JsonServices;
using EvvivioRpa.Helpers.Pipes.Services;
using Splat;
using Web.Core;
using Web.Core.Helpers;
using Web.Core.VisualProvider;
using Xunit;

namespace Program.Tests.Web;

[Collection(WebHostCollection.Name)]
public class ElementPickerTests
{
    private readonly WebHostFixture _web;

    public ElementPickerTests(WebHostFixture web)
    {
        _web = web;
    }

    [Fact]
    public async Task PickedElementsArriveAsEventsAndTheirXPathSettingsFindThem()
    {
        var browser = _web.Browser;
        browser.Navigate(_web.Url, 10000);
        // The using declaration disposes the selector when the test ends, even though Stop is
        // called earlier.
        using var selector = new CoreBrowserElementSelector();
        selector.Start(false, BrowserType.Chrome);
        // The flag is polled up to 100 times at 100 ms intervals, about 10 s in total. String()
        // makes the script return the text "true". If the flag never appears, the loop simply
        // ends.
        for (var tries = 0; tries < 100 && browser.ExecuteJSCode("return String(window.__webHostCatcher === true)", 5000) != "true"; tries++)
        {
            await Task.Delay(100);
        }

        browser.FindElement("name", ElementSearchBy.Id, 1000, () => { }).SendKeys("Ann");
        var typed = await NextAsync(selector, EventType.TypeInto);
        browser.FindElement("next", ElementSearchBy.Id, 1000, () => { }).Click();
        var clicked = await NextAsync(selector, EventType.ClickElement);
        // The picker is stopped only after both expected events have been read.
        selector.Stop();

        Assert.Equal(("Ann", "name", "user", "field"), (typed.Keys, typed.ElementId, typed.ElementName, typed.ElementClass));
        // The relative path locates the link by its id, and the absolute path indexes every step
        // from html.
        Assert.Equal((_web.Url, "//*[@id='next']", "/html[1]/body[1]/a[1]"), (clicked.URL, clicked.XPathToElement, clicked.AbsoluteXPathToElement));
        Assert.Contains("<title>Index</title>", clicked.FullHTML);
        // The drain ends only when WaitToReadAsync returns false, which means the channel is
        // completed. If it stays open with nothing to read for 5 s, WaitAsync throws
        // TimeoutException.
        while (await selector.Events.WaitToReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)))
        {
            selector.Events.TryRead(out _);
        }
        var settings = WebElementXPathSettingsBuilder.Build(new WebElementData
        {
            FullHTML = clicked.FullHTML, XPath = clicked.AbsoluteXPathToElement, RelativeXPath = clicked.XPathToElement, ScreenShotBase64 = "AA==",
        });
        // The settings text is the absolute path plus a predicate built from the link's id and
        // href. The screenshot string is passed through unchanged.
        Assert.Equal("/html[1]/body[1]/a[1][@id='next' and @href='/second']", settings.ToString());
        Assert.Equal("AA==", settings.ScreenShotBase64);
        // The click left the browser on the second page, so it goes back before the built XPath is
        // searched on the index page.
        browser.GoBack(10000);
        Assert.Equal("Second", browser.FindElement(settings.ToString(), ElementSearchBy.XPath, 1000, () => { }).GetText());
    }

    /// <summary>
    /// The element with id a sits inside a repeated block, such as a tr, an inner div or a dl. The
    /// expected columns drop that block's index and keep each sibling's position. For the table,
    /// tr[2]/td[1] gives tr/td[1] and tr/td[2].
    /// </summary>
    [Theory]
    [InlineData("<table><tbody><tr><th>H</th></tr><tr><td id='a'>a</td><td>b</td></tr><tr><td>c</td><td>d</td></tr></tbody></table>",
        "/html[1]/body[1]/table[1]/tbody[1]/tr/td[1] /html[1]/body[1]/table[1]/tbody[1]/tr/td[2]")]
    [InlineData("<div><div><span id='a'>a</span><span>b</span></div><div><span>c</span><span>d</span></div></div>",
        "/html[1]/body[1]/div[1]/div/span[1] /html[1]/body[1]/div[1]/div/span[2]")]
    [InlineData("<div><div><div><span id='a'>a</span><span>b</span></div></div><div><div><span>c</span><span>d</span></div></div></div>",
        "/html[1]/body[1]/div[1]/div/div[1]/span[1] /html[1]/body[1]/div[1]/div/div[1]/span[2]")]
    [InlineData("<div><dl><dt>k</dt><dd id='a'>a</dd></dl><dl><dt>l</dt><dd>b</dd></dl></div>",
        "/html[1]/body[1]/div[1]/dl/dt[1] /html[1]/body[1]/div[1]/dl/dd[1]")]
    public void TheColumnsAroundAnElementAreFoundInTablesDivsAndDescriptionLists(string body, string columns)
    {
        var data = new WebElementData { FullHTML = "<html><body>" + body + "</body></html>", RelativeXPath = "//*[@id='a']", XPath = "//*[@id='a']" };

        Assert.Equal(columns, string.Join(" ", WebElementXPathSettingsBuilder.GetXPathSettingsStructElement(data)));
    }

    [Fact]
    public async Task APickerDisposedWithoutStopEndsItsPolling()
    {
        // The wrapper is registered only while the selector is constructed. Unregistering it
        // afterwards restores the original service for everything else.
        var recording = new Recording(Locator.Current.GetRequiredService<IWebHostMessageService>());
        Locator.CurrentMutable.RegisterConstant<IWebHostMessageService>(recording);
        var selector = new CoreBrowserElementSelector();
        Locator.CurrentMutable.UnregisterCurrent(typeof(IWebHostMessageService));
        selector.Start(false, BrowserType.Chrome);
        // The picker polls for 1 s and is disposed without Stop. After another 1 s the message
        // count is taken, and after a third second it must not have grown. The last message sent
        // must be the stop request.
        await Task.Delay(1000);
        selector.Dispose();
        await Task.Delay(1000);
        var sent = recording.Sent.Count;
        await Task.Delay(1000);

        Assert.Equal(sent, recording.Sent.Count);
        Assert.Contains("stopEventCatcher", recording.Sent.Last());
    }

    /// <summary>
    /// Records each message text and then forwards the call to the wrapped service. A
    /// ConcurrentQueue lets sends add entries while the test reads the count.
    /// </summary>
    private sealed class Recording(IWebHostMessageService service) : IWebHostMessageService
    {
        public ConcurrentQueue<string> Sent { get; } = new();

        public string GetInstanceId() => service.GetInstanceId();

        public void ManualReset() => service.ManualReset();

        public Task<JsonObject> SendMessageAndWaitAsync(string message, CancellationToken cancellationToken)
        {
            Sent.Enqueue(message);
            return service.SendMessageAndWaitAsync(message, cancellationToken);
        }

        public Task<string> SendMessageAndWaitSourceAsync(string message, CancellationToken cancellationToken)
        {
            Sent.Enqueue(message);
            return service.SendMessageAndWaitSourceAsync(message, cancellationToken);
        }
    }

    /// <summary>
    /// Reads events until one of the requested type arrives and discards the rest. Each read is
    /// limited to 10 s, after which WaitAsync throws TimeoutException.
    /// </summary>
    private static async Task<CatchEventArgs> NextAsync(CoreBrowserElementSelector selector, EventType type)
    {
        while (true)
        {
            var next = await selector.Events.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            if (next.EventType == type)
            {
                return next;
            }
        }
    }
}
