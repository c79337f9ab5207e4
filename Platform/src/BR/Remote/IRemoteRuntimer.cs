using BR.Core;

namespace BR.Remote;

/// <summary>
/// Runs a step of a script elsewhere.
/// </summary>
public interface IRemoteRuntimer
{
    void Execute(Activity activity, int? optionID);
}
