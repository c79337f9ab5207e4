using Activities.Desktop.Core;

namespace Activities.Desktop;

/// <summary>
/// Gives the element found, or null.
/// </summary>
public class FindDesktopElements : XPathSearchBaseActivity
{
    public UIElement Element { get; set; }

    public override void Execute(int? optionID)
    {
        Element = FindElement();
    }
}
