using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace BR.Extensions;

public static class AssemblyLoadContextExtensions
{
	/// <summary>
	/// Lets the context load an assembly that it cannot find from the directory of the given
	/// assembly.
	/// </summary>
	public static void AllowResolvingFromAssemblyDirectory(this AssemblyLoadContext context, Assembly assembly)
	{
		string directory = Path.GetDirectoryName(assembly.Location)!;
		context.Resolving += (loadContext, name) =>
		{
			string path = Path.Combine(directory, name.Name + ".dll");
			return File.Exists(path) ? loadContext.LoadFromAssemblyPath(path) : null;
		};
	}
}
