using System;
using System.IO.Abstractions;
using Splat;

namespace BR.Extensions;

public static class DependencyResolverExtensions
{
	/// <summary>
	/// Nothing in the Robot resolves a fingerprint, so there is nothing to register.
	/// </summary>
	public static IMutableDependencyResolver RegisterFingerprint(this IMutableDependencyResolver resolver)
	{
		return resolver;
	}

	public static IMutableDependencyResolver RegisterFileSystem(this IMutableDependencyResolver resolver)
	{
		return resolver.RegisterLazySingletonAnd<IFileSystem>(() => new FileSystem());
	}

	/// <summary>
	/// RegisterLazySingleton that returns the resolver, so that registrations can be chained.
	/// </summary>
	public static IMutableDependencyResolver RegisterLazySingletonAnd<T>(this IMutableDependencyResolver resolver, Func<T> valueFactory)
	{
		resolver.RegisterLazySingleton(valueFactory);
		return resolver;
	}
}
