namespace BR.Core.ScriptEnvironment;

/// <summary>
/// The run mode of the script, read and set through one instance. Nothing in the Robot reads or
/// sets it yet.
/// </summary>
public class ScriptVariantEnvironment : IRunModeGetter, IRunModeSetter
{
}
