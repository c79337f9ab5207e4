using System;
using System.Threading.Tasks;
using BR.Core;
using BR.Core.ScriptEnvironment;
using BR.Logic;
using BR.Remote;
using NLog;
using Splat;

namespace BR.Engine;

/// <summary>
/// Runs the steps of a script in order. An exception thrown by an activity stops the run with
/// StoppedWithScriptException; any other fault, such as an unknown activity or type or an
/// expression that does not compile, stops it with StoppedWithException.
/// </summary>
public class ExecutionManager
{
	private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

	public event Action<ExecutionManager>? OnStart;
	public event Action<ExecutionManager>? OnFinish;
	public event Action<ScriptExceptionInfo>? OnRuntimeException;
	public event Action<ScriptExceptionInfo>? OnScriptException;

	/// <summary>
	/// The directory of the script file.
	/// </summary>
	public string? Directory { get; set; }

	/// <summary>
	/// The variables of the script, at Level 0.
	/// </summary>
	public Context Context { get; } = new();

	public Status Status { get; private set; }

	public async Task StartAsync(Script script, bool detailedLog)
	{
		Status = Status.Running;
		OnStart?.Invoke(this);
		_logger.Info("Script {Script} started.", script.Path);
		try
		{
			var scriptException = await Task.Run(() => Run(script, detailedLog));
			if (scriptException is null)
			{
				Status = Status.Finished;
			}
			else
			{
				Status = Status.StoppedWithScriptException;
				OnScriptException?.Invoke(new ScriptExceptionInfo(scriptException));
			}
		}
		catch (Exception ex)
		{
			Status = Status.StoppedWithException;
			OnRuntimeException?.Invoke(new ScriptExceptionInfo(ex));
		}
		finally
		{
			_logger.Info("Script {Script} ended with {Status}.", script.Path, Status);
			OnFinish?.Invoke(this);
		}
	}

	/// <summary>
	/// Returns the exception that an activity threw, or null when every step ran.
	/// </summary>
	private Exception? Run(Script script, bool detailedLog)
	{
		Coder.Context = Context;
		foreach (var param in script.Params)
		{
			var type = param.Type ?? throw new TypeLoadException($"The type '{param.TypeName}' of the variable '{param.Name}' is unknown.");
			Context.Add(new Variable { Name = param.Name, Type = type, Value = param.Value ?? (type.IsValueType ? Activator.CreateInstance(type) : null) });
		}
		foreach (var param in script.Params)
		{
			if (param.Value is null && !string.IsNullOrWhiteSpace(param.Expression))
				Context[param.Name].Value = Coder.Evaluate(param.Expression, param.Type);
		}

		for (int index = 0; index < script.Steps.Count; index++)
		{
			var step = script.Steps[index];
			if (!ActivityManager.Activities.TryGetValue(step.Activity, out var activityType))
				throw new TypeLoadException($"The activity '{step.Activity}' is unknown.");

			var activity = (Activity)Activator.CreateInstance(activityType)!;
			activity.RunModeGetter = Locator.Current.GetService<IRunModeGetter>();
			foreach (var input in step.In)
			{
				var property = activityType.GetProperty(input.Key) ?? throw new MissingMemberException(step.Activity, input.Key);
				property.SetValue(activity, Coder.Evaluate(input.Value, property.PropertyType));
			}

			if (detailedLog)
				_logger.Info("Step {Index}: {Activity}: {Representation}", index + 1, step.Activity, activity.GetRepresentation(step.Option));

			try
			{
				if (activity is IRemoteActivity remoteActivity && remoteActivity.GetRemoteRuntimer(step.Option) is { } runtimer)
					runtimer.Execute(activity, step.Option);
				else
					activity.Execute(step.Option);
			}
			catch (Exception ex)
			{
				return ex;
			}

			foreach (var output in step.Out)
			{
				var property = activityType.GetProperty(output.Key) ?? throw new MissingMemberException(step.Activity, output.Key);
				Context[output.Value].Value = property.GetValue(activity);
			}
		}
		return null;
	}
}
