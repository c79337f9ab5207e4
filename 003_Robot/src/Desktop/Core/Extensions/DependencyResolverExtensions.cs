using Splat;

namespace Desktop.Core.Extensions;

/// <summary>
/// The desktop services: nothing in the Robot resolves them yet, so each returns the resolver
/// unchanged.
/// </summary>
public static class DependencyResolverExtensions
{
	public static IMutableDependencyResolver RegisterXdo(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver RegisterBlockInputProvider(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver RegisterKeyboardEmulator(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver RegisterMouseEmulator(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver RegisterVirtualScreen(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver BuildsDesktopSplatRegistrations(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}
}
