using Activities.Desktop.Enums;
using Desktop.Core.Mouse;
using SapGui;
using Splat;

namespace Activities.Desktop.Core;

/// <summary>
/// A window or control of the desktop, through UI Automation.
/// </summary>
public class DesktopUIElementUIA3 : UIElement
{
    private readonly DesktopElement _element;

    public DesktopUIElementUIA3(DesktopElement element)
    {
        _element = element;
    }

    public override string Name => _element.Name;

    /// <summary>
    /// Clicks with the mouse at x, y in client coordinates, counted from the element's top left
    /// corner.
    /// </summary>
    public void Click(MouseClickType clickType, bool moveMouse, int x, int y, CoordinateType coordinateType)
    {
        Locator.Current.GetService<IMouseEmulator>().Click(clickType, _element.Bounds.X + x, _element.Bounds.Y + y);
    }
}
