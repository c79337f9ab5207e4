/*
 * Clicks an item in the context menu of a SAP GUI toolbar button. Execute first gets the toolbar
 * in one of two ways: option 0 polls its XPath through SapGuiProvider until it is found or
 * SearchTimeout seconds pass, and option 1 takes the supplied Element. It then highlights the
 * toolbar and presses the menu item named by ContextMenuName on the button chosen by Text or by
 * Index. On success, and before throwing for a non-toolbar element, it hands the element to
 * DisposeElementThatWasFound with the same optionID.
 */
using Activities.Desktop.Core.Helpers;
using System;
using System.Threading;
using Activities.Desktop.Core;
using Activities.Desktop.Core.Sap;
using Activities.SAP.Core.Toolbar;
using Activities.SAP.Properties;
using BR.Core.Attributes;
using Desktop.Core;
using Resources = Activities.SAP.Properties.Resources;

namespace Activities.Desktop.SAP
{
    [LocalizableScreenName(nameof(Resources.ClicklToolbarContextMenu_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.ClicklToolbarContextMenu_Description), typeof(Resources))]
    [LocalizableOptionList(typeof(Resources), nameof(Resources.Sap_ClickElement_Option0), nameof(Resources.Sap_ClickElement_Option1))]
    [LocalizableOptionsDescriptions(typeof(Resources), nameof(Resources.Sap_ClickElement_Option0_Description), nameof(Resources.Sap_ClickElement_Option1_Description))]
    [PathIndex(270, 70)]
    public class ClicklToolbarContextMenu: ClickToolBarButton
    {
        [LocalizableScreenName(nameof(Resources.ClicklToolbarContextMenu_ContextMenuName_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.ClicklToolbarContextMenu_ContextMenuName_Description), typeof(Resources))]
        [IsRequired]
        public string ContextMenuName { get; set; }

        public override void Execute(int? optionID)
        {
            // A null Index is stored back as -1, which the switch below reads as "choose the
            // button by Text". Any other value picks the button by position. The value is set
            // before ValidateArguments, so validation sees -1 rather than null.
            Index = Index ?? -1;
            ValidateArguments(optionID);

            var sapGuiProvider = new SapGuiProvider(SearchTimeout);

            UIElement element;
            if (optionID == 0)
            {
                // The token is captured once, so every retry of the polling delegate observes the
                // same cancellation. Item2 of the helper's result is the element, and .Result
                // blocks until polling ends.
                var token = this.CancellationToken;
                element = TimeoutHelper.DoWithTimeoutAsync(() =>
                {
                    CheckPauseOrCancel();
                    return sapGuiProvider.GetElementByXPathAsync(XPath, token);
                },
                    (elem) => (elem != null), TimeSpan.FromSeconds(SearchTimeout)).Result.Item2;
            }
            else element = Element;
            // The element is null when polling ran out of time or when option 1 was given no
            // Element.
            if (element == null)
            {
                throw new Exception(global::Desktop.Core.Properties.Resources.Message_ElementNotFound);
            }
            
            HighliteOnDebugAsync(element).Wait();

            if (element is IToolbar toolbar)
            {
                switch (Index)
                {
                    case -1: toolbar.PressToolbarContextItemByText(Text, ContextMenuName); break;
                    default:
                        toolbar.PressToolbarContextItemByText(Index.Value, ContextMenuName); break;
                }
            }
            else
            {
                // The element is released before throwing, with the same call the success path
                // makes.
                DisposeElementThatWasFound(optionID, element);
                throw new Exception(Resources.ClicklToolbarContextMenu_ErrorNotGridView);
            }

            DisposeElementThatWasFound(optionID, element);
        }


        /// <summary>
        /// Option 0 gets its own text. Every other value, null included, gets the option 1 text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            if (optionID == 0) return Resources.ClicklToolbarContextMenu_Representation_Option0;
            return Resources.ClicklToolbarContextMenu_Representation_Option1; 
        }
    }
}
