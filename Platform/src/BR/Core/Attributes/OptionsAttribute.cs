/*
 * An attribute whose constructor takes any number of integer option ids, including none.
 */
using System;

namespace BR.Core.Attributes;

public sealed class OptionsAttribute : Attribute
{
    public OptionsAttribute(params int[] optionIDs)
    {
    }
}
