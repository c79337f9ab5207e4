using EvvivioRpa.Helpers.Pipes.Services;
using Splat;

namespace Activities.Web.Core.Extensions;

public static class DependencyResolverExtensions
{
    /// <summary>
    /// Registers the pipe services through which the browsers speak to their web hosts.
    /// </summary>
    public static IMutableDependencyResolver RegisterWebHostMessageServices(this IMutableDependencyResolver resolver)
    {
        var service = new Lazy<WebHostMessageService>(() => new WebHostMessageService());
        resolver.RegisterLazySingleton<IWebHostInstanceMessageService>(() => service.Value);
        resolver.RegisterLazySingleton<IWebHostMessageService>(() => service.Value);
        resolver.RegisterLazySingleton<IWebHostBindCommand>(() => service.Value);
        return resolver;
    }
}
