/*
 * An IFeatureManager fixed to the Features enum that adds no members of its own.
 */
using PIX.FeatureFlags;

namespace CodeContractor.FeatureManagement;

public interface IRpaFeatureManager : IFeatureManager<Features>
{
}
