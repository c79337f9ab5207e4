/*
 * Carries the exception that ExecutionManager passes to OnScriptException or OnRuntimeException.
 */
using System;

namespace BR.Engine;

public class ScriptExceptionInfo
{
	public ScriptExceptionInfo(Exception exception)
	{
		Exception = exception;
	}

	public Exception Exception { get; }
}
