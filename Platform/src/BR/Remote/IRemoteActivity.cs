namespace BR.Remote;

/// <summary>
/// An activity that can run through a runtimer elsewhere instead of here.
/// </summary>
public interface IRemoteActivity
{
    /// <summary>
    /// The runtimer that runs the step, or null when it runs here.
    /// </summary>
    IRemoteRuntimer GetRemoteRuntimer(int? selectedOption);
}
