/*
 * Marks a value as output, input, or both.
 */
using System;

namespace BR.Core.Attributes;

public sealed class IsOutAttribute : Attribute
{
    public IsOutAttribute()
    {
    }

    public IsOutAttribute(bool isOut, bool isIn)
    {
    }
}
