using BR.Core;
using BR.Core.Attributes;
using Web.Core;

namespace Activities.Web
{
    /// <summary>
    /// An activity that works on a browser held in a script variable.
    /// </summary>
    public abstract class ABrowserActivity : Activity
    {
        [IsRequired(true)]
        public WebBrowser Browser { get; set; }
    }
}
