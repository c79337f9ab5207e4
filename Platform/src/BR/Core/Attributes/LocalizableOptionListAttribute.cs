/*
 * Names the resource keys whose texts label a list of options.
 */
using System;

namespace BR.Core.Attributes;

public sealed class LocalizableOptionListAttribute : Attribute
{
    public LocalizableOptionListAttribute(Type resourceType, params string[] keys)
    {
    }
}
