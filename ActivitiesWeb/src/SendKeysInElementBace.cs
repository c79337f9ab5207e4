/*
 * Holds the element lookup and typing routine shared by the plain-text and secure-text input
 * activities.
 */
using Activities.Web.Properties;
using BR.Core.Attributes;
using BR.Engine;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Activities.Web
{
    public abstract class SendKeysInElementBace : AWebElementActivity
    {
        public void SendKeys(string text, int? optionID, bool checkingValue = false)
        {
            global::Web.Core.WebElement element = null;

            // Option 0 searches the page within Timeout seconds and option 1 takes Element. Other
            // IDs fall through to the not-found handling below.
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
                // In a debug run with highlighting turned on, the element is highlighted and the
                // run pauses for the same number of milliseconds before typing. Cancelling during
                // the pause makes Wait throw.
                if (RunModeGetter.IsRun && RunModeGetter.RunMode == RunMode.Debug && DebugHighliteInfo is not null && DebugHighliteInfo.EnableHighliteOnDebug)
                {
                    element.Highlight(DebugHighliteInfo.HighlitingMilleconds);
                    Task.Delay(DebugHighliteInfo.HighlitingMilleconds, CancellationToken).Wait();
                }
                element.SendKeys(text);
                if (checkingValue)
                {

                    // This is a containment check, not equality, so typed text appended to
                    // existing content still passes. An empty text always passes because IndexOf
                    // returns 0.
                    if (element.GetText().IndexOf(text) == -1)
                    {
                        throw new Exception(Resources.SendKeysInElement_CheckingValue_Exception);
                    }

                }

                return;
            }

            // A null element after cancellation returns without error.
            if (!CancellationToken.IsCancellationRequested)
            {
                throw new Exception(Resources.Message_ElementNotFound);
            }
        }

        public override string GetRepresentation(int? optionID)
        {
            return optionID == 0
                ? Resources.SendKeysInElement_Representation_Option0
                : Resources.SendKeysInElement_Representation_Option1;
        }
    }
}
