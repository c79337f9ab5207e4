/*
 * Declares the properties shared by activities on one web element, each tied by the Options
 * attribute to the way the element is got, with the search fields' screen names and descriptions
 * taken from localized resources.
 */
using Activities.Web.Properties;
using BR.AN.PluginsInfrastructure;
using BR.Core.Attributes;
using Web.Core;
using Web.Core.VisualProvider;

namespace Activities.Web
{
    /// <summary>
    /// An activity on one element, searched on the page within Timeout seconds (option 0) or held
    /// in Element (option 1).
    /// </summary>
    public abstract class AWebElementActivity : ASearchElementActivity
    {
        [LocalizableScreenName(nameof(Resources.ASearchElementActivity_SearchBy_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ASearchElementActivity_SearchBy_Description), typeof(Resources))]
        [Options(0)]
        public ElementSearchBy SearchBy { get; set; }

        /// <summary>
        /// CompositeWebProvider is attached as the visual provider of this string.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.ASearchElementActivity_SearchString_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ASearchElementActivity_SearchString_Description), typeof(Resources))]
        [Options(0)]
        [VisualProvider(typeof(CompositeWebProvider))]
        public string SearchString { get; set; }

        /// <summary>
        /// Ten seconds unless set otherwise.
        /// </summary>
        [Options(0)]
        public int Timeout { get; set; } = 10;

        [Options(1)]
        public WebElement Element { get; set; }
    }
}
