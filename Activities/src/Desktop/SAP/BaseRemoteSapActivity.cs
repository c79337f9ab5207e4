/*
 * Base for SAP activities that a remote runtimer can run. RuntimerKind picks the runtimer, and
 * GetRemoteRuntimer returns the Citrix runtimer only when that kind is chosen, otherwise null.
 * Execute here does nothing, so derived activities supply the work.
 */
using Activities.Desktop.Core;
using Activities.SAP;
using BR.Remote;
using BR.Core;
using BR.Core.Attributes;
using Desktop.Core.Properties;

namespace Activities.Desktop.SAP;

[LocalizablePath(nameof(Activities.SAP.Properties.Resources.SapActivity_Path), typeof(Activities.SAP.Properties.Resources))]
[Image(typeof(BaseSapActivity), "Activities.SAP.Icons.sap.png")]
public abstract class BaseRemoteSapActivity : Activity, IRemoteActivity, ICitrixRuntimerActivity
{
    [LocalizableScreenName(nameof(Resources.RuntimerKind_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.RuntimerKind_Description), typeof(Resources))]
    public RuntimerKind RuntimerKind { get; set; }

    public IRemoteRuntimer GetRemoteRuntimer(int? selectedOption)
    {
        return RuntimerKind == RuntimerKind.CitrixRuntimer ? this.GetCitrixRuntimer() : null;
    }

    public override void Execute(int? optionID)
    {
    }
}
