/*
 * Names an image resource within the assembly of the given type.
 */
using System;

namespace BR.Core.Attributes;

public sealed class ImageAttribute : Attribute
{
    public ImageAttribute(Type resourceAssemblyType, string resourceName)
    {
    }
}
