/*
 * Fluent builder of a WebBrowser: each Set and Use call returns an ICoreBrowserBuilder so calls
 * chain, and BuildAsync ends the chain and gives the browser asynchronously.
 */
using Web.Core;

namespace Activities.Web.Core.CoreBrowsers
{
    public interface ICoreBrowserBuilder
    {
        ICoreBrowserBuilder SetCancellationToken(CancellationToken cancellationToken);
        ICoreBrowserBuilder SetLaunchArguments(string launchArguments);
        ICoreBrowserBuilder SetTabHeader(string tabHeader);
        ICoreBrowserBuilder SetTabUrl(string tabUrl);
        ICoreBrowserBuilder SetTimeout(int timeout);
        ICoreBrowserBuilder SetUrl(string url);
        ICoreBrowserBuilder SetTabId(int tabId);
        ICoreBrowserBuilder UseIncognito();
        ICoreBrowserBuilder UseChrome();
        ICoreBrowserBuilder UseFirefox();
        ICoreBrowserBuilder UseYandex();
        ICoreBrowserBuilder UseWebHostId(string webHostId);
        Task<WebBrowser> BuildAsync();
    }
}
