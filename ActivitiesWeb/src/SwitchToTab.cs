/*
 * Makes the browser tab named by TabName the active one.
 */
using Activities.Web.Properties;
using BR.AN.PluginsInfrastructure;
using BR.Core.Attributes;
using BR.Enums;

namespace Activities.Web
{
    [LocalizableScreenName(nameof(Resources.SwitchToTab_ScreenName), typeof(Resources))]
    [LocalizableRepresentation(nameof(Resources.SwitchToTab_Representation), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.SwitchToTab_Description), typeof(Resources))]
    [LocalizablePath(nameof(Resources.WebTabsActivity_Path), typeof(Resources))]
    [Image(typeof(SwitchToTab), "Activities.Web.Icons.tab.png")]
    [PathIndex(40, 30, 20)]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class SwitchToTab : ABrowserActivity
    {
        [LocalizableScreenName(nameof(Resources.SwitchToTab_TabName_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.SwitchToTab_TabName_Description), typeof(Resources))]
        [IsRequired(true)]
        public string TabName { get; set; }

        public override void Execute(int? optionID)
        {
            // Runs the same way for every optionID. Matching the name, and what happens when no
            // tab has it, are decided inside Browser.SwitchToTab.
            Browser.SwitchToTab(TabName);
        }
    }
}
