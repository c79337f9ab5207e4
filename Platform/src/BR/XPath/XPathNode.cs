using System.Collections.Generic;
using System.Linq;

namespace BR.XPath;

/// <summary>
/// One step of a path: the element name and its predicates.
/// </summary>
public class XPathNode
{
    public string Name { get; set; }

    /// <summary>
    /// The step starts with // and so matches at any depth.
    /// </summary>
    public bool Descendant { get; set; }

    public List<XPathAttribute> Attributes { get; } = new();

    /// <summary>
    /// Other predicates, such as a position, come first, each in its own brackets, and then the
    /// attributes joined by and.
    /// </summary>
    public override string ToString()
    {
        var text = (Descendant ? "//" : "/") + Name;
        text += string.Concat(Attributes.Where(attribute => attribute.Name == null).Select(attribute => $"[{attribute}]"));
        var named = Attributes.Where(attribute => attribute.Name != null).ToList();
        return named.Count == 0 ? text : text + $"[{string.Join(" and ", named)}]";
    }
}
