// Stand-in for the Citrix runtimer, which runs a step in a Citrix session on another machine: this
// one logs that the step came to it and runs the step here.
using BR.Core;
using NLog;

namespace BR.Remote;

public class CitrixRuntimer : IRemoteRuntimer
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public void Execute(Activity activity, int? optionID)
    {
        _logger.Info("The Citrix runtimer runs {Activity}.", activity.GetType().FullName);
        activity.Execute(optionID);
    }
}
