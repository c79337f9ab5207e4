namespace BR.Core.ScriptEnvironment;

public interface IRunModeGetter
{
}
