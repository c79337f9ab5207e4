/*
 * Kinds of recorded browser events: navigation, element clicks and typing.
 */
namespace Web.Core {
    public enum EventType {
        Navigation,
        ClickElement,
        TypeInto
    }
}
