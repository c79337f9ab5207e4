using Activities.Desktop.Enums;

namespace Desktop.Core.Mouse;

/// <summary>
/// The mouse of the desktop.
/// </summary>
public class MouseEmulator : IMouseEmulator
{
    public void Click(MouseClickType clickType, int x, int y)
    {
        SapGui.Desktop.Click(x, y);
    }
}
