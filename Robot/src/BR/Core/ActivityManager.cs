using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace BR.Core;

/// <summary>
/// Knows the activity types, by full name, of the assemblies beside the Robot.
/// </summary>
public static class ActivityManager
{
	private static Dictionary<string, Type>? _activities;

	public static IReadOnlyDictionary<string, Type> Activities => _activities ?? new Dictionary<string, Type>();

	/// <summary>
	/// Loads the activity types once; force loads them again, so that types which could not be
	/// loaded before are found once their dependencies can be resolved.
	/// </summary>
	public static void Reload(bool force)
	{
		if (_activities is not null && !force)
			return;

		string platform = typeof(Activity).Assembly.GetName().Name!;
		_activities = Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll")
			.Select(TryLoad)
			.Where(assembly => assembly is not null && assembly.GetReferencedAssemblies().Any(name => name.Name == platform))
			.SelectMany(assembly => GetLoadableTypes(assembly!))
			.Where(type => type.IsSubclassOf(typeof(Activity)) && !type.IsAbstract)
			.ToDictionary(type => type.FullName!);
	}

	private static Assembly? TryLoad(string path)
	{
		try
		{
			return AssemblyLoadContext.Default.LoadFromAssemblyName(AssemblyName.GetAssemblyName(path));
		}
		catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or FileNotFoundException)
		{
			return null;
		}
	}

	private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
	{
		try
		{
			return assembly.GetTypes();
		}
		catch (ReflectionTypeLoadException ex)
		{
			return ex.Types.OfType<Type>();
		}
	}
}
