/*
 * Reads the current message from an SAP GUI status bar into five output properties. Execute gets
 * the status bar by XPath search (option 0) or from the supplied Element (any other option), then
 * highlights it when debugging. It then copies the message type, text, id, number and data from
 * it. Only a SapGuiStatusBarElement is accepted, and anything else raises an error. An element
 * found by the search is disposed after the values are copied, while a supplied element is left to
 * its owner.
 */
using System;
using System.Collections.Generic;
using Activities.Desktop;
using Activities.Desktop.Core;
using Activities.Desktop.Core.Helpers;
using Activities.SAP;
using BR.Core.Attributes;
using static System.TimeSpan;

namespace Activities.Desktop.SAP
{
    using Properties = global::Activities.SAP.Properties;

    [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_ScreenName), typeof(Properties.Resources))]
    [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_Description), typeof(Properties.Resources))]
    [LocalizableOptionList(typeof(Properties.Resources), nameof(Properties.Resources.GetStatusBarInfo_Option0), nameof(Properties.Resources.GetStatusBarInfo_Option1))]
    [LocalizableOptionsDescriptions(typeof(Properties.Resources), nameof(Properties.Resources.GetStatusBarInfo_Option0_Description), nameof(Properties.Resources.GetStatusBarInfo_Option1_Description))]
    [PathIndex(30 + 240, 150)]
    public class GetStatusBarInfo : BaseSapActivity
    {
        /// <summary>
        /// Status bar used when the option is not 0; it is never disposed here.
        /// </summary>
        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_Element_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_Element_Description), typeof(Properties.Resources))]
        [Options(1)]
        [IsRequired(true)]
        public UIElement Element { get; set; }


        /// <summary>
        /// Output taken from the status bar's MessageType; this and the other outputs keep their
        /// old values when Execute throws before the copy.
        /// </summary>
        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_MessageType_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_MessageType_Description), typeof(Properties.Resources))]
        [IsOut(true, false)]
        public string MessageType { get; set; }

        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_MessageText_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_MessageText_Description), typeof(Properties.Resources))]
        [IsOut(true, false)]
        public string MessageText { get; set; }

        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_MessageId_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_MessageId_Description), typeof(Properties.Resources))]
        [IsOut(true, false)]
        public string MessageId { get; set; }

        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_MessageNumber_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_MessageNumber_Description), typeof(Properties.Resources))]
        [IsOut(true, false)]
        public string MessageNumber { get; set; }

        /// <summary>
        /// Output set to whatever GetMessageData returns for the status bar.
        /// </summary>
        [LocalizableScreenName(nameof(Properties.Resources.GetStatusBarInfo_MessageData_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.GetStatusBarInfo_MessageDatastopsap_Description), typeof(Properties.Resources))]
        [IsOut(true, false)]
        public IEnumerable<string> MessageData { get; set; }

        
        /// <summary>
        /// Seconds for the XPath search, given both to the provider and to the timeout helper; with
        /// the default of 4, the search gives up after four seconds.
        /// </summary>
        [LocalizableScreenName(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_ScreenName), typeof(global::Desktop.Core.Properties.Resources))]
        [LocalizableDescription(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_Description), typeof(global::Desktop.Core.Properties.Resources))]
        public int SearchTimeout { get; set; } = 4;

        public override void Execute(int? optionID)
        {
            // The provider is created even when the element is supplied; only the XPath path uses
            // it.
            var provider = new Core.Sap.SapGuiProvider(SearchTimeout);
            UIElement element;
            // Option 0 searches by XPath; any other value, including null, uses Element.
            if (optionID == 0)
            {
                // The lookup checks for pause or cancel each time it runs and is accepted once it
                // returns a non-null element. Result blocks until then, and its second item is the
                // element, or null after a timeout.
                var task = TimeoutHelper.DoWithTimeoutAsync(() =>
                    {
                        CheckPauseOrCancel();
                        return provider.GetElementByXPathAsync(XPath, CancellationToken);
                    },
                    (elem) => elem is not null,
                    FromSeconds(SearchTimeout));
                element = task.Result.Item2;
            }
            else
            {
                element = Element;
            }

            // A timed-out search or an unset Element stops here with the not-found message.
            if (element is null)
            {
                throw new Exception(global::Desktop.Core.Properties.Resources.Message_ElementNotFound);
            }

            HighliteOnDebugAsync(element).Wait();

            // The pattern match both checks the type and gives typed access to the status bar's
            // message properties.
            if (element is global::Activities.SAP.Core.SapGuiStatusBarElement statusBarElement)
            {
                MessageType = statusBarElement.MessageType;
                // The message text comes from the element's Text property.
                MessageText = statusBarElement.Text;
                MessageId = statusBarElement.MessageId;
                MessageNumber = statusBarElement.MessageNumber;
                MessageData = statusBarElement.GetMessageData();
            }
            else
            {
                throw new Exception(Properties.Resources.GetStatusBarInfo_Error_NotSapGuiStatusBarElement);
            }

            // An element found by XPath belongs to this step and is released.
            if (optionID == 0)
            {
                element.Dispose();
            }
        }

        /// <summary>
        /// Option 0 gets its own representation; any other value, including null, gets the option 1
        /// text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            return optionID switch
            {
                0 => Properties.Resources.GetStatusBarInfo_Representation_Option0,
                _ => Properties.Resources.GetStatusBarInfo_Representation_Option1,
            };
        }
    }
}
