/*
 * Marks a value as required, or with false as not required.
 */
using System;

namespace BR.Core.Attributes;

public sealed class IsRequiredAttribute : Attribute
{
    public IsRequiredAttribute()
    {
    }

    public IsRequiredAttribute(bool isRequired)
    {
    }
}
