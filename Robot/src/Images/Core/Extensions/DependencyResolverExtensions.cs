using Splat;

namespace Images.Core.Extensions;

public static class DependencyResolverExtensions
{
	/// <summary>
	/// Nothing in the Robot resolves an image matcher yet, so the resolver is returned unchanged.
	/// </summary>
	public static IMutableDependencyResolver RegisterImageMatcher(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}
}
