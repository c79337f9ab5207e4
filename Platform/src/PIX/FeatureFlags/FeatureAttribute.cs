using System;

namespace PIX.FeatureFlags;

/// <summary>
/// Marks code that runs only while the feature has the given state.
/// </summary>
public sealed class FeatureAttribute : Attribute
{
    public FeatureAttribute(object feature, bool isEnabled)
    {
    }
}
