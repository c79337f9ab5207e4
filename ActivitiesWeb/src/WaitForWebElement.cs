/*
 * Waits until a page element found by SearchBy and SearchString either appears (option 0) or
 * disappears (option 1), and throws TimeoutException when that does not happen within Timeout
 * seconds. Waiting for it to appear uses one FindElement call that spans the whole timeout.
 * Waiting for it to disappear repeats short searches until one finds nothing or the deadline
 * passes. Any other option ID throws ArgumentOutOfRangeException, both in Execute and in
 * GetRepresentation.
 */
using System;
using BR.Core.Attributes;
using BR.Enums;
using Activities.Web.Properties;
using Web.Core;
using BR.AN.PluginsInfrastructure;
using Web.Core.VisualProvider;

namespace Activities.Web
{
    [LocalizableScreenName(nameof(Resources.WaitForWebElement_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.WaitForWebElement_Description), typeof(Resources))]
    [LocalizableOptionList(typeof(Resources), nameof(Resources.WaitForWebElement_Option0), nameof(Resources.WaitForWebElement_Option1))]
    [LocalizableOptionsDescriptions(typeof(Resources),
        nameof(Resources.WaitForWebElement_Option0_Description),
        nameof(Resources.WaitForWebElement_Option1_Description)
    )]
    [Image(typeof(WaitForWebElement), "Activities.Web.Icons.wait_element.png")]
    [PathIndex(40, 60)]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class WaitForWebElement : ASearchElementActivity
    {
        [LocalizableScreenName(nameof(Resources.ASearchElementActivity_SearchBy_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ASearchElementActivity_SearchBy_Description), typeof(Resources))]
        [IsRequired(true)]
        public ElementSearchBy SearchBy { get; set; }

        [LocalizableScreenName(nameof(Resources.ASearchElementActivity_SearchString_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ASearchElementActivity_SearchString_Description), typeof(Resources))]
        [IsRequired(true)]
        [VisualProvider(typeof(CompositeWebProvider))]
        public string SearchString { get; set; }

        /// <summary>
        /// In seconds. Option 0 converts it to milliseconds for FindElement, and option 1 adds it
        /// to the current UTC time to set a deadline.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.WaitForWebElement_Timeout_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.WaitForWebElement_Timeout_Description), typeof(Resources))]
        [IsRequired(true)]
        public int Timeout { get; set; } = 10;

        public override void Execute(int? optionID)
        {
            bool waitForAppear;
            // Null, and any ID other than 0 and 1, is rejected before any search runs.
            switch (optionID)
            {
                case 0:
                    waitForAppear = true;
                    break;
                case 1:
                    waitForAppear = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(optionID));
            }

            WebElement element;
            if (waitForAppear)
            {
                element = Browser.FindElement(SearchString, SearchBy, Timeout * 1000, CheckPauseOrCancel, CancellationToken);
                // A null from FindElement is taken to mean the element did not appear within the
                // timeout.
                if (element == null)
                {
                    throw new TimeoutException(Resources.Message_WaitForAppearTimeout);
                }
            }
            else
            {
                // UtcNow keeps the deadline free of local clock shifts such as daylight-saving
                // changes.
                var whenToStop = DateTime.UtcNow.AddSeconds(Timeout);
                // The do-while searches at least once, even with a Timeout of 0, and each search
                // waits up to 100 ms. With Timeout 10 and an element that stays on the page, the
                // searches repeat for about 10 seconds before the throw below.
                do
                {
                    element = Browser.FindElement(SearchString, SearchBy, 100, CheckPauseOrCancel, CancellationToken);
                }
                while (DateTime.UtcNow < whenToStop && element != null);
                // Still non-null only when the deadline passed and the last search still found the
                // element.
                if (element != null)
                {
                    throw new TimeoutException(Resources.Message_WaitForDisappearTimeout);
                }
            }
        }

        public override string GetRepresentation(int? optionID)
        {
            // Mirrors the switch in Execute, so an ID it rejects also has no representation.
            return optionID switch
            {
                0 => Resources.WaitForWebElement_Representation_Option0,
                1 => Resources.WaitForWebElement_Representation_Option1,
                _ => throw new ArgumentOutOfRangeException(nameof(optionID)),
            };
        }
    }
}
