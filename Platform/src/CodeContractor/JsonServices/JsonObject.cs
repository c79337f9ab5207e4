using System.Text.Json;

namespace CodeContractor.JsonServices;

/// <summary>
/// A JSON value read from a reply. Indexing a property that is missing, or a value that is no
/// object, gives a JsonObject without a value, so that paths can be chained.
/// </summary>
public sealed class JsonObject
{
    private readonly JsonElement _element;

    public JsonObject(JsonElement element)
    {
        _element = element;
    }

    public static JsonObject Parse(string json)
    {
        return new JsonObject(JsonSerializer.Deserialize<JsonElement>(json));
    }

    /// <summary>
    /// False for a missing property and for null.
    /// </summary>
    public bool HasValue => _element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);

    public JsonObject this[string name] =>
        _element.ValueKind == JsonValueKind.Object && _element.TryGetProperty(name, out var value) ? new JsonObject(value) : new JsonObject(default);

    public bool TryGetString(out string value)
    {
        value = GetString();
        return value != null;
    }

    public bool TryGetInt32(out int value)
    {
        value = 0;
        return _element.ValueKind == JsonValueKind.Number && _element.TryGetInt32(out value);
    }

    public bool TryGetInt64(out long value)
    {
        value = 0;
        return _element.ValueKind == JsonValueKind.Number && _element.TryGetInt64(out value);
    }

    public bool TryGetBoolean(out bool value)
    {
        value = _element.ValueKind == JsonValueKind.True;
        return _element.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }

    /// <summary>
    /// The text of a string value, null for any other value.
    /// </summary>
    public string GetString()
    {
        return _element.ValueKind == JsonValueKind.String ? _element.GetString() : null;
    }

    /// <summary>
    /// Throws InvalidOperationException when the value is no number.
    /// </summary>
    public double GetDouble()
    {
        return _element.GetDouble();
    }

    /// <summary>
    /// The value as JSON text, empty when there is none.
    /// </summary>
    public override string ToString()
    {
        return _element.ValueKind == JsonValueKind.Undefined ? string.Empty : _element.GetRawText();
    }
}
