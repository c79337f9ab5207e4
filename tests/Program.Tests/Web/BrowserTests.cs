/*
 * Runs the CoreBrowser API against the shared web host fixture, which provides the site's Url and
 * an already attached Browser. The tests launch Chrome, Firefox and Yandex through
 * CoreBrowserBuilder, attach by tab id, title, URL or active tab, and then navigate, run
 * JavaScript, and find and operate page elements. _web.Browser is shared by every test in the
 * collection, so most tests first navigate it back to _web.Url. PATH and feature variables are
 * changed only inside try blocks and restored in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Activities.Web.Core.CoreBrowsers;
using Activities.Web.Enums;
using Core.Exceptions;
using Web.Core;
using Xunit;

namespace Program.Tests.Web;

/// <summary>
/// Every class in this collection receives one shared WebHostFixture instance.
/// </summary>
[Collection(WebHostCollection.Name)]
public class BrowserTests
{
    private readonly WebHostFixture _web;

    public BrowserTests(WebHostFixture web)
    {
        _web = web;
    }

    [Fact]
    public async Task TheBuilderLaunchesEachBrowserReadyOnItsPage()
    {
        // Chrome starts on the "second" page with a language argument, and Firefox starts
        // incognito with a 20000 ms timeout on the index page. The shared browser is then
        // navigated back to the index page, because later assertions expect it to be there and
        // ready.
        var chrome = (CoreBrowser)await CoreBrowserBuilder.Instance.UseChrome().SetUrl(_web.Url + "second").SetLaunchArguments("--lang=en").BuildAsync();
        var firefox = (CoreBrowser)await CoreBrowserBuilder.Instance.UseFirefox().UseIncognito().SetTimeout(20000).SetUrl(_web.Url).BuildAsync();
        _web.Browser.Navigate(_web.Url, 10000);
        // Yandex is built while this feature variable is "false". The finally block removes the
        // variable so no other build sees it.
        Environment.SetEnvironmentVariable("FEATURE_Feat39956_BrowserBindSync", "false");
        CoreBrowser yandex;
        try
        {
            yandex = (CoreBrowser)await CoreBrowserBuilder.Instance.UseYandex().SetUrl(_web.Url + "table2").BuildAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("FEATURE_Feat39956_BrowserBindSync", null);
        }

        Assert.True(_web.Browser.IsBrowserReady);
        Assert.Equal(_web.Url + "second", chrome.URL);
        Assert.Equal(_web.Url, firefox.URL);
        Assert.Equal(_web.Url + "table2", yandex.URL);
        Assert.Equal(_web.Url, _web.Browser.URL);
        // The launched Chrome is expected to hold exactly one tab, titled "Second".
        Assert.Equal("Second", chrome.GetOpenedTabs().Single());
        Assert.Equal(new[] { "firefox", "yandex-browser-stable" }, new[] { firefox.GetProcessName(), yandex.GetProcessName() });
        // Each launched browser is closed so that no extra tabs remain for the other tests.
        foreach (var browser in new[] { chrome, firefox, yandex })
        {
            browser.Close();
        }
    }

    [Fact]
    public async Task ATabIdAndWebHostIdAttachWithoutLaunching()
    {
        // Passing the shared browser's tab id and web host id makes the builder attach to that
        // existing tab. The test checks this by matching the URL.
        var attached = await CoreBrowserBuilder.Instance.UseChrome().SetTabId(_web.Browser.TabId).UseWebHostId(_web.Browser.WebHostInstanceId).BuildAsync();

        Assert.Equal(_web.Browser.URL, attached.URL);
    }

    [Fact]
    public async Task ABrowserThatNeverConnectsFailsOnceTheTimeoutPasses()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // A shell script named chromium that exits at once is made readable and executable and
        // placed first on PATH, so it shadows any other chromium. The build is then expected to
        // fail with the connection error once the 6000 ms timeout passes.
        var silent = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(silent, "chromium"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(silent, "chromium"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", silent + ":" + path);
        try
        {
            var error = await Assert.ThrowsAsync<CoreBrowserException>(() => CoreBrowserBuilder.Instance.UseChrome().SetTimeout(6000).BuildAsync());
            Assert.Equal("Could not connect to the browser's web host.", error.Message);
        }
        finally
        {
            // The original PATH is restored even when an assertion fails, because the variable
            // belongs to the whole process.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task TabsAreFoundByHeaderByUrlAndAsTheActiveOne()
    {
        // The shared tab must be on the index page so that the title "Index" and the exact URL
        // below can be found.
        _web.Browser.Navigate(_web.Url, 10000);
        var byHeader = await _web.TabAsync("Index");
        var exact = await ChromeCoreBrowser.AttachByTabUrlAsync<ChromeCoreBrowser>(_web.Url, true, TimeSpan.FromSeconds(10));
        var partial = await ChromeCoreBrowser.AttachByTabUrlAsync<FirefoxCoreBrowser>("127.0.0.1", false, TimeSpan.FromSeconds(10));
        var active = ChromeCoreBrowser.AttachToActiveTab();

        Assert.Equal(_web.Browser.TabId, byHeader.TabId);
        Assert.Equal(_web.Browser.TabId, exact.TabId);
        Assert.Equal(_web.Url, partial.URL);
        Assert.Equal("Index", active.FindElement("//title", ElementSearchBy.XPath, 1000, () => { }).GetText());
        // An exact match with a URL that no tab has throws AttachToTabUrlException. A title that
        // no tab has throws InvalidOperationException with the message shown.
        await Assert.ThrowsAsync<AttachToTabUrlException>(() => ChromeCoreBrowser.AttachByTabUrlAsync<ChromeCoreBrowser>("127.0.0.1/none", true, TimeSpan.FromSeconds(10)));
        Assert.Equal("No tab has the title 'Nowhere'.", (await Assert.ThrowsAsync<InvalidOperationException>(() => _web.TabAsync("Nowhere"))).Message);
    }

    [Fact]
    public void TheBrowserNavigatesRunsScriptsAndReadsItsPages()
    {
        var browser = _web.Browser;
        var address = _web.Url.Replace("http://127.0.0.1", "localhost") + "second.html";
        browser.Navigate(address, 10000);
        Assert.Equal("http://" + address, browser.URL);
        browser.GoBack(10000);
        Assert.Equal(_web.Url, browser.URL);
        browser.GoForward(10000);
        Assert.Equal("http://" + address, browser.URL);
        // The script changes the title, then the refresh reloads the page. As a result the title
        // reads "Second" again.
        browser.ExecuteJSCode("document.title = 'Changed'", 5000);
        browser.RefreshPage(10000);
        browser.WaitLoad();
        Assert.Equal("Second", browser.ExecuteJSCode("return document.title", 5000));
        // The C# text "return 'a\\\\b'" becomes the JavaScript return 'a\\b', which yields a\b.
        // That matches the C# "a\\b".
        Assert.Equal("a\\b", browser.ExecuteJSCode("return 'a\\\\b'", 5000));
        // Reading from an undefined variable is raised as a CoreBrowserException whose message
        // contains the JavaScript ReferenceError.
        Assert.Contains("ReferenceError", Assert.Throws<CoreBrowserException>(() => browser.ExecuteJSCode("return missing.value", 5000)).Message);
        Assert.Contains("Second page", browser.GetHTML());
        browser.Navigate(_web.Url, 10000);
        // The index page is expected to yield two HTML strings, and the second one contains the
        // framed content.
        var frames = browser.GetFramesHtml();
        Assert.Equal(2, frames.Length);
        Assert.Contains("In frame", frames[1]);
    }

    [Fact]
    public async Task TabsAreCreatedListedSwitchedAndClosed()
    {
        // This test uses its own Chrome so that creating and closing tabs leaves the shared
        // browser alone. CreateTab adds an about:blank tab after "Second".
        var browser = (ChromeCoreBrowser)await CoreBrowserBuilder.Instance.UseChrome().SetUrl(_web.Url + "second").BuildAsync();
        browser.CreateTab();

        Assert.Equal(new[] { "Second", "about:blank" }, browser.GetOpenedTabs());
        // A tab is switched to by its title. Navigating afterwards changes that same tab to
        // "Index".
        browser.SwitchToTab("about:blank");
        browser.Navigate(_web.Url, 10000);
        Assert.Equal(new[] { "Second", "Index" }, browser.GetOpenedTabs());
        Assert.Throws<InvalidOperationException>(() => browser.SwitchToTab("Nowhere"));
        // Close removes the current "Index" tab. After CloseBrowser, switching to "Second" is
        // still expected to work and report its URL.
        browser.Close();
        Assert.Equal(new[] { "Second" }, browser.GetOpenedTabs());
        browser.CloseBrowser();
        browser.SwitchToTab("Second");
        Assert.Equal(_web.Url + "second", browser.URL);
        browser.Close();
    }

    /// <summary>
    /// Each row gives a search kind, a path and the number of matches expected on the index page.
    /// The id "none" has no match.
    /// </summary>
    [Theory]
    [InlineData(ElementSearchBy.Id, "next", 1)]
    [InlineData(ElementSearchBy.Class, "item", 3)]
    [InlineData(ElementSearchBy.Name, "inner", 1)]
    [InlineData(ElementSearchBy.XPath, "//option", 2)]
    [InlineData(ElementSearchBy.Id, "none", 0)]
    public void ElementsAreFoundInThePageAndItsFrames(ElementSearchBy searchBy, string path, int count)
    {
        var browser = _web.Browser;
        browser.Navigate(_web.Url, 10000);

        // Both searches wait at most 500 ms and pass a no-op callback.
        var element = browser.FindElement(path, searchBy, 500, () => { });
        var elements = browser.FindElements(path, searchBy, 500, () => { });

        Assert.Equal(count, elements.Count);
        // FindElement returns null exactly when FindElements finds nothing.
        Assert.Equal(count == 0, element is null);
    }

    [Fact]
    public void ElementsAreReadAndWorked()
    {
        var browser = _web.Browser;
        browser.Navigate(_web.Url, 10000);
        WebElement Find(string id) => browser.FindElement(id, ElementSearchBy.Id, 1000, () => { });

        var name = Find("name");
        name.SendKeys("Ann");
        Assert.Equal("Ann", name.GetText());
        Assert.Equal("field", name.GetProperty("className"));
        // Selecting the option with id "blue" sets the select "color" to the value "b".
        Find("blue").SelectOption();
        Assert.Equal("b", Find("color").GetProperty("value"));
        Assert.Equal(new[] { "Red", "Blue" }, Find("color").GetChildElements().Select(option => option.GetText()));
        Assert.Equal(2, Find("list").All().Count);
        var count = Find("count");
        // Every ElementMember is called by name on the count input. Focus returns an empty string,
        // and after all the calls the value still reads "1". A single StepUp then raises it to
        // "2", and the page's active element is count.
        var results = Enum.GetValues<ElementMember>().ToDictionary(member => member, member => count.MemberCall(member.ToString()));
        Assert.Equal("", results[ElementMember.Focus]);
        Assert.Equal("1", count.GetProperty("value"));
        count.MemberCall(nameof(ElementMember.StepUp));
        Assert.Equal("2", count.GetProperty("value"));
        Assert.Equal("count", browser.ExecuteJSCode("return document.activeElement.id", 5000));
        var position = Find("next").GetAbsolutePosition(5000);
        Assert.True(position.Width > 0 && position.Height > 0);
        Find("next").Highlight(100);
        // The "next" link leads to the second page, where the element "here" reads "Second page".
        Find("next").Click();
        Assert.Equal(_web.Url + "second", browser.URL);
        Assert.Equal("Second page", Find("here").GetText());
    }
}
