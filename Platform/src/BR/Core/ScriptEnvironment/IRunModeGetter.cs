/*
 * A read-only view of the run mode, which ExecutionManager gives to each activity as its
 * RunModeGetter.
 */
using BR.Engine;

namespace BR.Core.ScriptEnvironment;

public interface IRunModeGetter
{
    bool IsRun { get; }

    RunMode RunMode { get; }
}
