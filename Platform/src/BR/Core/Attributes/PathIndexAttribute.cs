/*
 * An attribute whose constructor takes any number of integer indexes, including none.
 */
using System;

namespace BR.Core.Attributes;

public sealed class PathIndexAttribute : Attribute
{
    public PathIndexAttribute(params int[] indexes)
    {
    }
}
