/*
 * Runs the ChromeBrowser class through a whole session, covering launch, attach by title, URL and
 * active tab, scripts, element search, frames, history, scraping, option selection and tabs. Two
 * instances share the same site. One is launched on the "second" page, and the other works from
 * the index page until it switches to the launched tab, after which both tabs are closed.
 */
using System;
using System.Threading.Tasks;
using Web.Core;
using Web.Core.Browsers.Chromium;
using Xunit;

namespace Program.Tests.Web;

[Collection(WebHostCollection.Name)]
public class ChromeBrowserTests
{
    private readonly WebHostFixture _web;

    public ChromeBrowserTests(WebHostFixture web)
    {
        _web = web;
    }

    [Fact]
    public async Task TheOlderChromeBrowserLaunchesAttachesAndWorksThroughTheDefaultPipe()
    {
        // The shared browser is reset to the index page first, because other tests in the
        // collection may have left it elsewhere.
        _web.Browser.Navigate(_web.Url, 10000);
        var launched = new ChromeBrowser(_web.Url + "second", default);
        var navigated = new ChromeBrowser(_web.Url, 10000, default);

        Assert.Equal(_web.Url + "second", launched.URL);
        // Attaching by title, by a URL fragment with exact set to false, and to the active tab all
        // resolve to the launched tab.
        Assert.Equal(launched.TabId, (await ChromeBrowser.AttachByTabHeaderAsync("Second", TimeSpan.FromSeconds(5))).TabId);
        Assert.Equal(launched.TabId, (await ChromeBrowser.AttachByTabUrlAsync("/second", false, TimeSpan.FromSeconds(5))).TabId);
        Assert.Equal(launched.TabId, ChromeBrowser.AttachToActiveTab().TabId);
        Assert.Equal("Index", navigated.ExecuteJSCode("return document.title", 5000));
        var name = navigated.FindElement("name", ElementSearchBy.Id, 1000, () => { });
        name.SendKeys("Bo");
        Assert.Equal("Bo", name.GetText());
        Assert.Equal(3, navigated.FindElements("item", ElementSearchBy.Class, 1000, () => { }).Count);
        Assert.Equal(2, navigated.GetFramesHtml().Length);
        navigated.FindElement("//a[@id='next']", ElementSearchBy.XPath, 1000, () => { }).Click();
        Assert.Contains("Second page", navigated.GetHTML());
        navigated.GoBack(10000);
        Assert.Equal(_web.Url, navigated.URL);
        navigated.GoForward(10000);
        navigated.RefreshPage(10000);
        navigated.Navigate(_web.Url + "table", 10000);
        // The callback throws on its fourth call, counting 1, 2, 3 and then 4. Assert.Throws
        // requires that OperationCanceledException to pass straight out of ScrapeDataFromPage.
        var checks = 0;
        Assert.Throws<OperationCanceledException>(() => navigated.ScrapeDataFromPage("//table[@id='t']", 5000, "//a[@id='more']", 1000, default, () =>
        {
            if (++checks == 4)
            {
                throw new OperationCanceledException();
            }
        }));
        navigated.Navigate(_web.Url, 10000);
        WebElement Find(string id) => navigated.FindElement(id, ElementSearchBy.Id, 1000, () => { });
        Find("blue").SelectOption();
        Assert.Equal("b", Find("color").GetProperty("value"));
        Assert.Equal(2, Find("color").GetChildElements().Count);
        Assert.Equal(2, Find("list").All().Count);
        Assert.True(Find("next").GetAbsolutePosition(5000).Width > 0);
        Find("count").MemberCall("StepUp");
        Assert.Equal("2", Find("count").GetProperty("value"));
        Find("count").Highlight(100);
        Assert.Contains("Index", navigated.GetOpenedTabs());
        // The index tab's id is kept because SwitchToTab moves this instance to the launched tab.
        // Afterwards TabId is set back so that each tab is closed once.
        var indexTab = navigated.TabId;
        navigated.SwitchToTab("Second");
        Assert.Equal(launched.TabId, navigated.TabId);
        launched.Close();
        navigated.TabId = indexTab;
        navigated.Close();
    }
}
