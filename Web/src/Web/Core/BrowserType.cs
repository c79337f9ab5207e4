/*
 * Supported browsers; FireFox and YandexBrowser are aliases sharing the values of Firefox and
 * Yandex.
 */
namespace Web.Core {
    public enum BrowserType {
        Chrome,
        Firefox,
        InternetExplorer,
        Yandex,
        FireFox = Firefox,
        YandexBrowser = Yandex
    }
}
