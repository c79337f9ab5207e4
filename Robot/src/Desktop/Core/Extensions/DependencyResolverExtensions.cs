using Desktop.Core.Keyboard;
using Desktop.Core.Mouse;
using Splat;

namespace Desktop.Core.Extensions;

/// <summary>
/// The desktop services: the desktop activities resolve the keyboard and the mouse; nothing
/// resolves the others yet, so each of those returns the resolver unchanged.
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
		resolver.RegisterLazySingleton<IKeyboardEmulator>(() => new KeyboardEmulator());
		return resolver;
	}

	public static IMutableDependencyResolver RegisterMouseEmulator(this IMutableDependencyResolver resolver)
	{
		resolver.RegisterLazySingleton<IMouseEmulator>(() => new MouseEmulator());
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
