using Splat;

namespace BR.Extensions;

public static class ReadonlyDependencyResolverExtensions
{
    /// <summary>
    /// Throws InvalidOperationException when no service of the type is registered.
    /// </summary>
    public static T GetRequiredService<T>(this IReadonlyDependencyResolver resolver)
    {
        return resolver.GetService<T>() ?? throw new InvalidOperationException($"No service of type {typeof(T).FullName} is registered.");
    }
}
