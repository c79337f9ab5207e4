using System.Text.RegularExpressions;

namespace BR.XPath;

/// <summary>
/// One predicate of a step: @Name='Value' when Name is set, otherwise the expression in Value,
/// such as a position.
/// </summary>
public class XPathAttribute
{
    private static readonly Regex _attribute = new("^@([^\\s=]+)\\s*=\\s*(['\"])(.*)\\2$", RegexOptions.Singleline);

    public string Name { get; set; }

    public string Value { get; set; }

    public static XPathAttribute Parse(string predicate)
    {
        var match = _attribute.Match(predicate);
        return match.Success
            ? new XPathAttribute { Name = match.Groups[1].Value, Value = match.Groups[3].Value }
            : new XPathAttribute { Value = predicate };
    }

    /// <summary>
    /// Two attributes of one name, two positions, or two equal expressions.
    /// </summary>
    internal bool SameKind(XPathAttribute other)
    {
        if (Name != null || other.Name != null)
        {
            return Name == other.Name;
        }

        return IsPosition(Value) && IsPosition(other.Value) || Value == other.Value;
    }

    public override string ToString()
    {
        if (Name == null)
        {
            return Value;
        }

        var quote = Value?.Contains('\'') == true ? '"' : '\'';
        return $"@{Name}={quote}{Value}{quote}";
    }

    private static bool IsPosition(string value) => int.TryParse(value, out _);
}
