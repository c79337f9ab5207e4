/*
 * Browsers a Selenium driver can target, with Edge split into Chromium and legacy.
 */
namespace Web.Core.Enums {
    public enum SeleniumBrowserType {
        Chrome,
        EdgeChromium,
        EdgeLegacy,
        Firefox,
        InternetExplorer,
        Opera,
        Yandex
    }
}
