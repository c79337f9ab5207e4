using System.Collections.Generic;

namespace BR.Logic;

public class ScriptStep
{
	/// <summary>
	/// The full name of the activity type.
	/// </summary>
	public string Activity { get; set; } = "";

	/// <summary>
	/// The option id passed to Execute.
	/// </summary>
	public int? Option { get; set; }

	/// <summary>
	/// C# expressions for input properties, by property name.
	/// </summary>
	public Dictionary<string, string> In { get; set; } = new();

	/// <summary>
	/// The variables that receive output properties after Execute, by property name.
	/// </summary>
	public Dictionary<string, string> Out { get; set; } = new();
}
