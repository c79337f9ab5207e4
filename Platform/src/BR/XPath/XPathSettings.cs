using System;
using System.Collections.Generic;
using System.Linq;

namespace BR.XPath;

/// <summary>
/// An XPath taken apart into its steps, so that the predicates of each step can be changed and the
/// path built again with ToString.
/// </summary>
public class XPathSettings
{
    public List<XPathNode> Nodes { get; } = new();

    public string ScreenShotBase64 { get; set; }

    /// <summary>
    /// Reads a path of steps that each start with / or //, such as /html/body/div[@id='a'][2].
    /// On failure error holds the reason and the nodes read so far are returned.
    /// </summary>
    public static XPathSettings TryParse(string xPath, out string error)
    {
        error = null;
        var settings = new XPathSettings();
        var i = 0;
        while (string.IsNullOrEmpty(error) && i < (xPath?.Length ?? 0))
        {
            if (xPath[i] != '/')
            {
                error = $"A step must start with '/' at {i}.";
                break;
            }

            var node = new XPathNode { Descendant = i + 1 < xPath.Length && xPath[i + 1] == '/' };
            i += node.Descendant ? 2 : 1;
            var start = i;
            while (i < xPath.Length && xPath[i] != '/' && xPath[i] != '[')
            {
                i++;
            }

            node.Name = xPath[start..i].Trim();
            while (i < xPath.Length && xPath[i] == '[')
            {
                var end = FindClosingBracket(xPath, i);
                if (end < 0)
                {
                    error = $"The predicate at {i} is not closed.";
                    break;
                }

                foreach (var part in SplitOutsideQuotes(xPath[(i + 1)..end], " and "))
                {
                    node.Attributes.Add(XPathAttribute.Parse(part.Trim()));
                }

                i = end + 1;
            }

            if (node.Name.Length == 0)
            {
                error ??= $"A step has no name at {start}.";
            }

            settings.Nodes.Add(node);
        }

        if (settings.Nodes.Count == 0)
        {
            error ??= "The XPath is empty.";
        }

        return settings;
    }

    /// <summary>
    /// Lays the other path over this one from their last steps back. A predicate of the other step
    /// that this step lacks is added, and one that this step holds with another value is dropped,
    /// so that the path matches both elements. With onlyFirstIdentifier only the first predicate
    /// of each of the other steps is looked at.
    /// </summary>
    public void ReconfigureByXPath(string xPath, bool onlyFirstIdentifier)
    {
        var other = TryParse(xPath, out var error);
        if (error != null)
        {
            return;
        }

        var offset = Nodes.Count - other.Nodes.Count;
        for (var i = Math.Max(0, -offset); i < other.Nodes.Count; i++)
        {
            var node = Nodes[i + offset];
            var identifiers = other.Nodes[i].Attributes.Take(onlyFirstIdentifier ? 1 : int.MaxValue);
            foreach (var identifier in identifiers.ToList())
            {
                var own = node.Attributes.FirstOrDefault(attribute => attribute.SameKind(identifier));
                if (own == null)
                {
                    node.Attributes.Add(new XPathAttribute { Name = identifier.Name, Value = identifier.Value });
                }
                else if (own.Value != identifier.Value)
                {
                    node.Attributes.Remove(own);
                }
            }
        }
    }

    public override string ToString()
    {
        return string.Concat(Nodes);
    }

    private static int FindClosingBracket(string text, int open)
    {
        var depth = 0;
        char quote = default;
        for (var i = open; i < text.Length; i++)
        {
            if (quote != default)
            {
                quote = text[i] == quote ? default : quote;
            }
            else if (text[i] == '\'' || text[i] == '"')
            {
                quote = text[i];
            }
            else if (text[i] == '[')
            {
                depth++;
            }
            else if (text[i] == ']' && --depth == 0)
            {
                return i;
            }
        }

        return -1;
    }

    private static IEnumerable<string> SplitOutsideQuotes(string text, string separator)
    {
        char quote = default;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (quote != default)
            {
                quote = text[i] == quote ? default : quote;
            }
            else if (text[i] == '\'' || text[i] == '"')
            {
                quote = text[i];
            }
            else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
            {
                yield return text[start..i];
                start = i + separator.Length;
                i = start - 1;
            }
        }

        yield return text[start..];
    }
}
