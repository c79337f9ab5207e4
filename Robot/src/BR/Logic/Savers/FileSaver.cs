using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BR.Logic.Savers;

/// <summary>
/// Reads a script from its JSON file. The types of its variables are looked up in the assemblies
/// loaded at the time, so activity assemblies have to be loaded first.
/// </summary>
public class FileSaver
{
	private readonly string _path;

	public FileSaver(string path)
	{
		_path = path;
	}

	public bool TryRead([NotNullWhen(true)] out Script? script, [NotNullWhen(false)] out Exception? error)
	{
		try
		{
			script = JsonConvert.DeserializeObject<Script>(File.ReadAllText(_path)) ?? throw new JsonSerializationException($"The file '{_path}' holds no script.");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			script = null;
			error = ex;
			return false;
		}

		script.Path = _path;
		foreach (var param in script.Params)
			param.Type = param.TypeName is null
				? typeof(object)
				: Type.GetType(param.TypeName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(param.TypeName)).FirstOrDefault(t => t is not null);
		error = null;
		return true;
	}
}
