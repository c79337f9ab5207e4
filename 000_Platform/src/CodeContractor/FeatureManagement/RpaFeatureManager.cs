using PIX.FeatureFlags;
using PIX.FeatureFlags.Extensions;

namespace CodeContractor.FeatureManagement;

public sealed class RpaFeatureManager : IFeatureManager<Features>
{
    public static IFeatureManager<Features> Default { get; } = new RpaFeatureManager();

    public static bool IsEnabled(Features feature)
    {
        return feature.IsEnabledInEnvironment();
    }

    bool IFeatureManager<Features>.IsEnabled(Features feature)
    {
        return IsEnabled(feature);
    }
}
