/*
 * Launches Firefox with its own command-line format instead of the base launch logic, and closes
 * it by process name. The constructor gives each instance a host id made from the user name and a
 * new GUID, which RunCoreBrowser embeds in the command line.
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
    /// Derives from ChromeCoreBrowser to encapsulate Firefox-specific behavior:
    /// process name, launch arguments and private window handling.
    /// </summary>
    public sealed class FirefoxCoreBrowser : ChromeCoreBrowser
    {
        private const string BrowserNameConst = "Firefox";
        private const string IncognitoArgFirefox = "-private-window";
        /// <summary>
        /// Declared with new, so this value is seen only through a FirefoxCoreBrowser reference. A
        /// ChromeCoreBrowser reference still reads the base property.
        /// </summary>
        public new string BrowserName => BrowserNameConst;

        public FirefoxCoreBrowser()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the id is the user name, an
            // underscore and that string.
            WebHostInstanceId = $"{Environment.UserName}_{Guid.NewGuid():N}";
        }

        public override Process RunCoreBrowser(string launchArguments, string incognitoArg)
        {
            // The payload is built before the arguments are defaulted or extended, so it carries
            // the caller's original string, or JSON null, plus the host id.
            var argsObj = new
            {
                launchArguments,
                spinner = WebHostInstanceId
            };

            var argsJson = JsonSerializer.Serialize(argsObj);

            var argsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(argsJson));

            launchArguments ??= string.Empty;

            // Example: empty arguments with "-private-window" become " -private-window". Empty
            // arguments with a null incognitoArg become " -new-window".
            if (incognitoArg is not null && launchArguments is not null && !launchArguments.Contains(incognitoArg))
            {
                launchArguments = launchArguments + " " + incognitoArg;
            }
            else if (launchArguments is not null && launchArguments.Contains(IncognitoArgFirefox))
            {
                // Keeps the arguments unchanged, so no -new-window is added when a private window
                // is already requested.
                launchArguments = launchArguments ?? "";
            }
            else
            {
                launchArguments += " -new-window";
            }

            // The final command line is the arguments, a space, the default spinner, '#', and the
            // base64 of the UTF-8 JSON payload.
            argsBase64 = $"{launchArguments} {CoreBrowser.webHostMessageService.DefaultSpinner}#{argsBase64}";

            return ProcessHelper.Start(GetProcessName(), argsBase64) ?? throw new InvalidOperationException();
        }

        public override void CloseBrowser() => CloseCoreBrowser(GetProcessName());

        public override string GetProcessName()
            => OperatingSystem.IsWindows() ? "firefox.exe" : "firefox";
    }
}
