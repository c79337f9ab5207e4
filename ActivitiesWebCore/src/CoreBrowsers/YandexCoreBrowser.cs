/*
 * Launches Yandex Browser with its own command-line format and closes it by its platform-specific
 * process name. The constructor creates a per-instance host id from the user name and a new GUID.
 * RunCoreBrowser serializes that id into a base64 payload appended after the launch arguments.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BR.Engine.Helper;
using Web.Core.Browsers.Chromium;

namespace Activities.Web.Core.CoreBrowsers
{
    /// <summary>
    /// Derives from ChromeCoreBrowser to encapsulate Yandex-specific behavior:
    /// process name, launch arguments and incognito handling.
    /// </summary>
    public sealed class YandexCoreBrowser : ChromeCoreBrowser
    {
        private const string BrowserNameConst = "Yandex";
        /// <summary>
        /// Hides rather than overrides the base property, so only a YandexCoreBrowser-typed
        /// reference sees "Yandex".
        /// </summary>
        public new string BrowserName => BrowserNameConst;
        private const string IncognitoArg = "--incognito";

        public YandexCoreBrowser()
        {
            WebHostInstanceId = $"{Environment.UserName}_{Guid.NewGuid():N}";
        }

        public override Process RunCoreBrowser(string launchArguments, string incognitoArg)
        {
            var argsObj = new
            {
                launchArguments,
                spinner = WebHostInstanceId
            };

            // Serialized before the arguments are changed below, so the payload keeps the caller's
            // original argument string.
            var argsJson = JsonSerializer.Serialize(argsObj);

            var argsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(argsJson));

            launchArguments ??= string.Empty;

            // Example: "--start-maximized" with "--incognito" becomes "--start-maximized
            // --incognito". Without an incognito argument it becomes "--start-maximized
            // --new-window".
            if (incognitoArg is not null && launchArguments is not null && !launchArguments.Contains(incognitoArg))
            {
                launchArguments = launchArguments + " " + incognitoArg;
            }
            else if (launchArguments is not null && launchArguments.Contains(IncognitoArg))
            {
                // Arguments that already contain "--incognito" stay as they are and get no
                // --new-window.
                launchArguments = launchArguments ?? "";
            }
            else
            {
                launchArguments += " --new-window";
            }

            argsBase64 = $"{launchArguments} {CoreBrowser.webHostMessageService.DefaultSpinner}#{argsBase64}";

            // Throws InvalidOperationException when ProcessHelper.Start returns no process.
            return ProcessHelper.Start(GetProcessName(), argsBase64) ?? throw new InvalidOperationException();
        }

        public override void CloseBrowser() => CloseCoreBrowser(GetProcessName());

        public override string GetProcessName()
            => OperatingSystem.IsWindows() ? "browser.exe" : "yandex-browser-stable";
    }
}
