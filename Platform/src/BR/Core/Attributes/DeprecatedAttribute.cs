/*
 * Marks a member as deprecated or not, by its flag.
 */
using System;

namespace BR.Core.Attributes;

public sealed class DeprecatedAttribute : Attribute
{
    public DeprecatedAttribute(bool isDeprecated)
    {
    }
}
