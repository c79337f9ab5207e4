using System.Reflection;
using System.Threading;
using BR.Core.Attributes;
using BR.Core.ScriptEnvironment;

namespace BR.Core;

/// <summary>
/// The base of every activity that a script step runs.
/// </summary>
public abstract class Activity
{
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// The run mode of the script that runs the activity; the engine hands it on.
    /// </summary>
    public IRunModeGetter RunModeGetter { get; set; }

    public DebugHighliteInfo DebugHighliteInfo { get; set; }

    public abstract void Execute(int? optionID);

    /// <summary>
    /// Throws when the run has been cancelled; activities call it while they wait.
    /// </summary>
    protected void CheckPauseOrCancel()
    {
        CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The text that a detailed log shows for the step: the LocalizableRepresentation text, else
    /// the type name.
    /// </summary>
    public virtual string GetRepresentation(int? optionID)
    {
        return GetType().GetCustomAttribute<LocalizableRepresentationAttribute>()?.Text ?? GetType().Name;
    }
}
