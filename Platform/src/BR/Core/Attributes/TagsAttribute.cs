/*
 * An attribute whose constructor takes any number of string tags, including none.
 */
using System;

namespace BR.Core.Attributes;

public sealed class TagsAttribute : Attribute
{
    public TagsAttribute(params string[] tags)
    {
    }
}
