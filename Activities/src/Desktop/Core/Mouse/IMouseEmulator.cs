using Activities.Desktop.Enums;

namespace Desktop.Core.Mouse;

/// <summary>
/// Clicks at a point of the screen.
/// </summary>
public interface IMouseEmulator
{
    void Click(MouseClickType clickType, int x, int y);
}
