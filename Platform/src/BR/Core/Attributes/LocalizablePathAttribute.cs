/*
 * An attribute that passes its key and resource type on to LocalizableAttribute as they are.
 */
using System;

namespace BR.Core.Attributes;

public sealed class LocalizablePathAttribute : LocalizableAttribute
{
    public LocalizablePathAttribute(string key, Type resourceType) : base(key, resourceType)
    {
    }
}
