using System;
using Newtonsoft.Json;

namespace BR.Logic;

public class ScriptParam
{
	public string Name { get; set; } = "";

	/// <summary>
	/// The type as the file names it; none means object.
	/// </summary>
	[JsonProperty("Type")]
	public string? TypeName { get; set; }

	/// <summary>
	/// The type that TypeName names, or null when no loaded assembly has it.
	/// </summary>
	[JsonIgnore]
	public Type? Type { get; set; }

	/// <summary>
	/// The C# expression for the starting value, used when Value is null.
	/// </summary>
	[JsonProperty("Value")]
	public string? Expression { get; set; }

	/// <summary>
	/// A value given from outside the script, such as by the -p option.
	/// </summary>
	[JsonIgnore]
	public object? Value { get; set; }
}
