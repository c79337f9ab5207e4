/*
 * The states of an ExecutionManager run. StartAsync sets Running and then one of the last three.
 */
namespace BR.Engine;

public enum Status
{
	NotStarted,
	Running,
	Finished,
	StoppedWithException,
	StoppedWithScriptException,
}
