/*
 * An attribute whose constructor takes any number of PlatformCompatibilityTypes values, including
 * none.
 */
using System;
using BR.Enums;

namespace BR.Core.Attributes;

public sealed class PlatformCompatibilityAttribute : Attribute
{
    public PlatformCompatibilityAttribute(params PlatformCompatibilityTypes[] platforms)
    {
    }
}
