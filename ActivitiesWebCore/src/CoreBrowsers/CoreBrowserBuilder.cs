/*
 * Collects browser settings through chained setter calls into one options object, then turns them
 * into a browser in BuildAsync. BuildAsync picks the concrete browser class from the browser type
 * and throws if none matches. Without a tab id it launches and initializes a new browser, then
 * optionally navigates. With a tab id it only marks the object as bound to that tab, without
 * launching anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Web.Core.Browsers.Chromium;
using Web.Core;

namespace Activities.Web.Core.CoreBrowsers
{
    public sealed class CoreBrowserBuilder : ICoreBrowserBuilder
    {
        /// <summary>
        /// Each setter writes into this one object and returns this, so every call in a chain fills
        /// the same options.
        /// </summary>
        private readonly CoreBrowserBuilderOptions _options = new CoreBrowserBuilderOptions();

        /// <summary>
        /// Returns a new builder on every read, so two chains started from Instance never share
        /// options.
        /// </summary>
        public static CoreBrowserBuilder Instance => new CoreBrowserBuilder();

        public ICoreBrowserBuilder SetCancellationToken(CancellationToken cancellationToken)
        {
            _options.CancellationToken = cancellationToken;

            return this;
        }

        public ICoreBrowserBuilder SetLaunchArguments(string launchArguments)
        {
            _options.LaunchArguments = launchArguments;

            return this;
        }

        public ICoreBrowserBuilder SetTabHeader(string tabHeader)
        {
            _options.TabHeader = tabHeader;

            return this;
        }

        public ICoreBrowserBuilder SetTabUrl(string tabUrl)
        {
            _options.TabUrl = tabUrl;

            return this;
        }

        public ICoreBrowserBuilder SetTimeout(int timeout)
        {
            _options.Timeout = timeout;

            return this;
        }

        public ICoreBrowserBuilder SetUrl(string url)
        {
            _options.Url = url;

            return this;
        }

        public ICoreBrowserBuilder SetTabId(int tabId)
        {
            _options.TabId = tabId;

            return this;
        }

        public ICoreBrowserBuilder UseIncognito()
        {
            _options.IsIncognito = true;

            return this;
        }

        public ICoreBrowserBuilder UseChrome()
        {
            _options.BrowserType = BrowserType.Chrome;

            return this;
        }

        public ICoreBrowserBuilder UseFirefox()
        {
            _options.BrowserType = BrowserType.FireFox;

            return this;
        }

        public ICoreBrowserBuilder UseYandex()
        {
            _options.BrowserType = BrowserType.YandexBrowser;

            return this;
        }

        public ICoreBrowserBuilder UseWebHostId(string webHostId)
        {
            _options.WebHostInstanceId = webHostId;

            return this;
        }

        public async Task<WebBrowser> BuildAsync()
        {
            const string incognitoArg = "--incognito";
            const string incognitoArgFirefox = "-private-window";
            // Typed as the Chrome class because the Firefox and Yandex classes derive from it, so
            // all three branches fit one variable.
            ChromeCoreBrowser? webBrowser = null;

            if (_options.BrowserType == BrowserType.Chrome)
            {
                webBrowser = new ChromeCoreBrowser();
            }
            else if (_options.BrowserType == BrowserType.FireFox)
            {
                webBrowser = new FirefoxCoreBrowser();
            }
            else if (_options.BrowserType == BrowserType.YandexBrowser)
            {
                webBrowser = new YandexCoreBrowser();
            }

            // Reached when BrowserType is anything other than the three handled values, including
            // an unset default that matches none of them.
            if (webBrowser is null)
            {
                throw new NotImplementedException("Selected browser not supported.");
            }

            // Only a non-empty id replaces the one the browser class already holds; the Firefox
            // and Yandex constructors generate their own id.
            if (!string.IsNullOrEmpty(_options.WebHostInstanceId))
                webBrowser.WebHostInstanceId = _options.WebHostInstanceId;

            if (!_options.TabId.HasValue)
            {
                // Without a value, 15000 is used for both InitAsync and Navigate.
                var timeout = _options.Timeout ?? 15000;
                // Chrome or Yandex in incognito get "--incognito". Firefox gets null here and is
                // corrected on the next line.
                var optionalArgs = _options.BrowserType == BrowserType.FireFox ? null : this._options.IsIncognito ? incognitoArg : null;
                // Firefox in incognito gets "-private-window". In every other case the previous
                // value is kept, so any non-incognito browser ends with null.
                optionalArgs = _options.BrowserType == BrowserType.FireFox && this._options.IsIncognito ? incognitoArgFirefox : optionalArgs;

                await webBrowser.InitAsync(_options.LaunchArguments, optionalArgs, timeout, _options.CancellationToken).ConfigureAwait(false);

                // Navigation happens only after InitAsync has completed.
                if (!string.IsNullOrEmpty(_options.Url))
                {
                    webBrowser.Navigate(_options.Url, timeout);
                }
            }
            else
            {
                // Attach mode skips InitAsync, so no process is started. Url, LaunchArguments and
                // Timeout are not read on this path.
                webBrowser.TabId = _options.TabId.Value;
                webBrowser.IsBrowserReady = true;
            }

            return webBrowser;
        }
    }
}
