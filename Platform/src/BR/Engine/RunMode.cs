/*
 * The two modes of a script run, read through IRunModeGetter.RunMode.
 */
namespace BR.Engine;

public enum RunMode
{
    Run,
    Debug
}
