/*
 * Creates or attaches to a Chrome browser addressed through a named pipe. The static Attach
 * methods look up a tab by header, by URL or as the active tab. They wrap the resulting tab id and
 * pipe name without launching anything. The public constructors call Init with the per-user
 * default pipe and the incognito constant, and the URL overloads then navigate.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Web.Core;

namespace Web.Core.Browsers.Chromium
{
    public class ChromeBrowser : ChromiumBrowser
    {
        /// <summary>
        /// Suffixed with UserName, so each user gets a distinct default pipe name.
        /// </summary>
        internal static string DefaultPipeName { get; } = "chromeMessagingPipe_" + UserName;
        internal const string IncognitoArg = "--incognito";
        internal const string ProfilePathArg = "--profile-directory";
        private const string BrowserNameConst = "Chrome";

        public static async Task<ChromeBrowser> AttachByTabHeaderAsync(string tabHeader, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            (int tabId, var pipeName) = await GetTabIdByHeaderAsync(
                DefaultPipeName,
                BrowserNameConst,
                tabHeader,
                timeout,
                cancellationToken).ConfigureAwait(false);

            return new ChromeBrowser(tabId, pipeName);
        }

        public static async Task<ChromeBrowser> AttachByTabUrlAsync(string tabUrl, bool exactMatch, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            (int tabId, string pipeName) = await GetTabIdByUrlAsync(
                DefaultPipeName,
                BrowserNameConst,
                tabUrl,
                exactMatch,
                timeout,
                cancellationToken).ConfigureAwait(false);

            return new ChromeBrowser(tabId, pipeName);
        }

        [Obsolete("Use AttachByTabHeaderAsync")]
        public static ChromeBrowser AttachByTabHeader(string tabHeader)
        {
            // Passes a zero TimeSpan and no token. .Result blocks the caller and wraps failures in
            // AggregateException.
            return AttachByTabHeaderAsync(tabHeader, default, default).Result;
        }

        [Obsolete("Use AttachByTabUrlAsync")]
        public static ChromeBrowser AttachByTabUrl(string tabUrl, bool exactMatch)
        {
            return AttachByTabUrlAsync(tabUrl, exactMatch, default, default).Result;
        }

        public static ChromeBrowser AttachToActiveTab()
        {
            // Synchronous lookup, with no timeout or token.
            var (tabId, pipeName) = GetActiveTabId(DefaultPipeName, BrowserNameConst);
            return new ChromeBrowser(tabId, pipeName);
        }

        /// <summary>
        /// Only stores the tab id and pipe name and does not call Init, so attaching never starts a
        /// browser process.
        /// </summary>
        private ChromeBrowser(int tabId, string pipeName)
        {
            TabId = tabId;
            CurrentPipeName = pipeName;
        }

        private ChromeBrowser(int tabId) : this(tabId, DefaultPipeName)
        { }

        /// <summary>
        /// Chains with null launch arguments and no cancellation.
        /// </summary>
        public ChromeBrowser() : this(null, default(CancellationToken)) { }

        public ChromeBrowser(string launchArguments, CancellationToken cancellationToken)
        {
            // Every launching constructor passes through here, with the default pipe and the
            // incognito constant.
            Init(DefaultPipeName, launchArguments, IncognitoArg, cancellationToken);
        }

        public override string BrowserName => BrowserNameConst;

        public override string GetProcessName()
            => OperatingSystem.IsWindows() ? "chrome.exe" : "chromium";

        /// <summary>
        /// Chains with null launch arguments, so the browser starts with no extra arguments before
        /// navigating.
        /// </summary>
        public ChromeBrowser(string url, int timeout_ms, CancellationToken cancellationToken)
            : this(null, url, timeout_ms, cancellationToken)
        { }

        /// <summary>
        /// Runs the launching constructor first, so Navigate is called only after Init has
        /// returned.
        /// </summary>
        public ChromeBrowser(string launchArguments, string url, int timeout_ms, CancellationToken cancellationToken)
            : this(launchArguments, cancellationToken)
        {
            Navigate(url, timeout_ms);
        }
    }
}
