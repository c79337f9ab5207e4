/*
 * Kinds of mouse click, with separate press and release actions.
 */
namespace Activities.Web.Core
{
    public enum MouseClickType {
        Left,
        Right,
        Double,
        Middle,
        LeftDown,
        LeftUp,
    }
}
