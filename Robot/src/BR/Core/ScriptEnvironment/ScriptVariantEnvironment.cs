using BR.Engine;

namespace BR.Core.ScriptEnvironment;

/// <summary>
/// The run mode of the script, read and set through one instance. Activities read it through
/// IRunModeGetter; nothing in the Robot sets it yet.
/// </summary>
public class ScriptVariantEnvironment : IRunModeGetter, IRunModeSetter
{
	public bool IsRun { get; set; }

	public RunMode RunMode { get; set; }
}
