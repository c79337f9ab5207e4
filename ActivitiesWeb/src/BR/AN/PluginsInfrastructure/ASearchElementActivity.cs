using Activities.Web;

namespace BR.AN.PluginsInfrastructure
{
    /// <summary>
    /// A browser activity that searches the page for an element.
    /// </summary>
    public abstract class ASearchElementActivity : ABrowserActivity
    {
    }
}
