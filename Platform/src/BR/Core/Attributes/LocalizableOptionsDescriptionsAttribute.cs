/*
 * An attribute whose constructor takes a resource type and any number of string keys.
 */
using System;

namespace BR.Core.Attributes;

public sealed class LocalizableOptionsDescriptionsAttribute : Attribute
{
    public LocalizableOptionsDescriptionsAttribute(Type resourceType, params string[] keys)
    {
    }
}
