using System.Collections.Generic;
using Newtonsoft.Json;

namespace BR.Logic;

/// <summary>
/// A script file: its variables and the steps that run in order.
/// </summary>
public class Script
{
	/// <summary>
	/// The full path of the file the script was read from.
	/// </summary>
	[JsonIgnore]
	public string Path { get; set; } = "";

	[JsonProperty("Variables")]
	public List<ScriptParam> Params { get; set; } = new();

	public List<ScriptStep> Steps { get; set; } = new();
}
