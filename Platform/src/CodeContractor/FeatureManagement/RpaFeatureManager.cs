/*
 * Reports a feature as on unless its FEATURE_ environment variable says false, ignoring case. The
 * static IsEnabled and the interface method give the same answer, and Default holds one shared
 * instance.
 */
using PIX.FeatureFlags;
using PIX.FeatureFlags.Extensions;

namespace CodeContractor.FeatureManagement;

public sealed class RpaFeatureManager : IRpaFeatureManager
{
    public static IRpaFeatureManager Default { get; } = new RpaFeatureManager();

    public static bool IsEnabled(Features feature)
    {
        return feature.IsEnabledInEnvironment();
    }

    bool IFeatureManager<Features>.IsEnabled(Features feature)
    {
        return IsEnabled(feature);
    }
}
