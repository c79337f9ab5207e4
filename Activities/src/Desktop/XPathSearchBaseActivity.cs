using Activities.Desktop.Core;
using Activities.Desktop.Core.Sap;
using BR.Core;

namespace Activities.Desktop;

/// <summary>
/// The base of the desktop activities that find one element by XPath: a /SapGuiElement path in
/// SAP GUI, any other on the desktop.
/// </summary>
public abstract class XPathSearchBaseActivity : Activity
{
    public string XPath { get; set; }

    /// <summary>
    /// The element, or null when there is none now.
    /// </summary>
    protected UIElement FindElement()
    {
        return XPath.StartsWith("/SapGuiElement")
            ? new SapGuiProvider().GetElementByXPathAsync(XPath, CancellationToken).Result
            : new WindowsDesktopProvider().GetElementByXPathAsync(XPath, CancellationToken).Result;
    }
}
