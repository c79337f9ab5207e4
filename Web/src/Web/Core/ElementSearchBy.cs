/*
 * Ways to locate an element: by id, class, name or XPath.
 */
namespace Web.Core {
    public enum ElementSearchBy {
        Id,
        Class,
        Name,
        XPath
    }
}
