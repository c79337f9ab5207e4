/*
 * Waits until an element appears (option 0) or disappears (option 1). Execute repeatedly runs
 * ElementExists on XPath and returns as soon as the state matches the option. If the state never
 * matches within Timeout seconds, it throws TimeoutException.
 */
using Activities.SAP;
using Activities.SAP.Properties;
using BR.Core.Attributes;
using System;

namespace Activities.Desktop.Sap
{
    [LocalizableScreenName(nameof(Resources.Sap_WaitForElement_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Sap_WaitForElement_Description), typeof(Resources))]
    [LocalizableOptionList(typeof(Resources), nameof(Resources.Sap_WaitForElement_Option0), nameof(Resources.Sap_WaitForElement_Option1))]
    [LocalizableOptionsDescriptions(typeof(Resources), nameof(Resources.Sap_WaitForElement_Option0_Description), nameof(Resources.Sap_WaitForElement_Option1_Description))]
    [PathIndex(270, 40)]
    public class WaitForElement : BaseSapActivity
    {
        [LocalizableScreenName(nameof(Resources.Sap_WaitForElement_Timeout_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.Sap_WaitForElement_Timeout_Description), typeof(Resources))]
        public int Timeout { get; set; } = 30;

        public override void Execute(int? optionID)
        {
            // Time is measured with the local clock. Checks run back to back with no delay, and
            // each pass builds a new ElementExists. With the default Timeout of 30, checking
            // continues while elapsed time is at most 30 seconds.
            DateTime start = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromSeconds(Timeout);

            while (DateTime.Now.Subtract(start) <= timeout)
            {
                ElementExists exists = new ElementExists() { XPath = this.XPath };
                exists.Execute(null);

                // If the element exists under option 1, or is missing under option 0, the loop
                // keeps polling.
                if (exists.Result)
                {
                    if (optionID == 0)
                        return;
                }
                else if (optionID == 1)
                    return;

                CheckPauseOrCancel();
            }

            //timeout
            throw new System.TimeoutException(Resources.Exception_WaitForElementTimeout);
        }

        /// <summary>
        /// Every option other than 0, null included, gets the option 1 text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            if (optionID == 0)
                return Resources.Sap_WaitForElement_Option0_Representation;

            return Resources.Sap_WaitForElement_Option1_Representation;
        }
    }
}
