/*
 * Selects a page element that is either found by a search or handed in directly, and raises an
 * error when there is no element to act on.
 */
using Activities.Web.Properties;
using BR.Core.Attributes;
using BR.Enums;
using System;

namespace Activities.Web
{
    [LocalizableScreenName(nameof(Resources.SelectOption_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.SelectOption_Description), typeof(Resources))]
    [Image(typeof(SelectOption), "Activities.Web.Icons.select_option.png")]
    [PathIndex(40, 130)]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class SelectOption : AWebElementActivity
    {
        public override void Execute(int? optionID)
        {
            global::Web.Core.WebElement element = null;

            // Option 0 searches with SearchString and SearchBy, waiting up to Timeout seconds.
            // Option 1 takes Element as given. Any other ID leaves element null.
            if (optionID == 0)
            {
                element = Browser.FindElement(SearchString, SearchBy, Timeout * 1000, CheckPauseOrCancel, CancellationToken);
            }
            else if (optionID == 1)
            {
                element = Element;
            }

            if (element is not null)
            {
                element.SelectOption();
                return;
            }

            // A missing element after cancellation ends the step quietly. Otherwise, including a
            // search that timed out, the step throws.
            if (!CancellationToken.IsCancellationRequested)
            {
                throw new Exception(Resources.Message_ElementNotFound);
            }
        }

        public override string GetRepresentation(int? optionID)
        {
            return optionID == 0
                ? Resources.SelectOption_Representation_Option0
                : Resources.SelectOption_Representation_Option1;
        }
    }
}
