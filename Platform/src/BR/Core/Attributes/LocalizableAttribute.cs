using System;
using System.Reflection;

namespace BR.Core.Attributes;

/// <summary>
/// Names a key of a strongly typed resource class; Text reads its value for the current culture.
/// </summary>
public abstract class LocalizableAttribute : Attribute
{
    private readonly string _key;
    private readonly Type _resourceType;

    protected LocalizableAttribute(string key, Type resourceType)
    {
        _key = key;
        _resourceType = resourceType;
    }

    public string Text => (string)_resourceType
        .GetProperty(_key, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        ?.GetValue(null);
}
