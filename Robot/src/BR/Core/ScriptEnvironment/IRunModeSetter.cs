/*
 * An empty interface that ScriptVariantEnvironment implements next to IRunModeGetter.
 */
namespace BR.Core.ScriptEnvironment;

public interface IRunModeSetter
{
}
