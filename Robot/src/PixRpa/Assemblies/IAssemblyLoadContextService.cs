/*
 * Its signature fits an AppDomain.AssemblyResolve handler, where a null return leaves the request
 * unresolved.
 */
using System;
using System.Reflection;

namespace PixRpa.Assemblies;

public interface IAssemblyLoadContextService
{
	Assembly? AssemblyResolver(object? sender, ResolveEventArgs args);
}
