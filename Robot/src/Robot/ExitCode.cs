/*
 * Process exit codes, where zero means success.
 */
namespace Robot;

internal enum ExitCode
{
	Success = 0,
	AgentExited = 1,
	StoppedByAgent = 2,
	InvalidArgs = 3,
	ScriptFileNotFound = 4,
	RuntimerFailure = 5,
	ScriptFailure = 6,
	GenericFailure = 7,
}
