/*
 * Answers whether a feature of type T is on, and the in modifier makes T contravariant.
 */
namespace PIX.FeatureFlags;

public interface IFeatureManager<in T>
{
    bool IsEnabled(T feature);
}
