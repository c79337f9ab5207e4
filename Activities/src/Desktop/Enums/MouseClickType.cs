/*
 * The kinds of mouse click asked for; only LeftClick exists.
 */
namespace Activities.Desktop.Enums;

public enum MouseClickType
{
    LeftClick,
}
