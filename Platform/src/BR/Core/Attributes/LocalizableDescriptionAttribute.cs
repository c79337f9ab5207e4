/*
 * Description text read from a resource key through the Text property of LocalizableAttribute.
 */
using System;

namespace BR.Core.Attributes;

public sealed class LocalizableDescriptionAttribute : LocalizableAttribute
{
    public LocalizableDescriptionAttribute(string key, Type resourceType) : base(key, resourceType)
    {
    }
}
