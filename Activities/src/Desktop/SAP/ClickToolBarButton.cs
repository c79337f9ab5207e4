/*
 * Presses one button on an SAP GUI toolbar, picked either by its tooltip text or by its position.
 * Execute first normalises Index and checks the arguments. It then gets the toolbar by XPath
 * search (option 0) or from the supplied Element, highlights it when debugging, and presses the
 * button through IToolbar. An element found by XPath is disposed after the press, and also before
 * an error from the toolbar step is rethrown. A supplied element is left to its owner.
 */
using System;
using Activities.Desktop;
using Activities.Desktop.Core;
using Activities.Desktop.Core.Helpers;
using Activities.SAP;
using Activities.SAP.Core.Toolbar;
using BR.Core.Attributes;
using static System.TimeSpan;

namespace Activities.Desktop.SAP
{
    using Properties = global::Activities.SAP.Properties;

    [LocalizableScreenName(nameof(Properties.Resources.ClickToolBarButton_ScreenName), typeof(Properties.Resources))]
    [LocalizableDescription(nameof(Properties.Resources.ClickToolBarButton_Description), typeof(Properties.Resources))]
    [LocalizableOptionList(typeof(Properties.Resources), nameof(Properties.Resources.Sap_ClickElement_Option0), nameof(Properties.Resources.Sap_ClickElement_Option1))]
    [LocalizableOptionsDescriptions(typeof(Properties.Resources), nameof(Properties.Resources.Sap_ClickElement_Option0_Description), nameof(Properties.Resources.Sap_ClickElement_Option1_Description))]
    [PathIndex(30 + 240, 80)]
    public class ClickToolBarButton : BaseSapActivity
    {
        [LocalizableScreenName(nameof(global::Desktop.Core.Properties.Resources.ClickElement_Element_ScreenName), typeof(global::Desktop.Core.Properties.Resources))]
        [LocalizableDescription(nameof(global::Desktop.Core.Properties.Resources.ClickElement_Element_Description), typeof(global::Desktop.Core.Properties.Resources))]
        [Options(1)]
        [IsRequired(true)]
        public UIElement Element { get; set; }

        [LocalizableScreenName(nameof(Properties.Resources.ClickToolBarButton_Text_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.ClickToolBarButton_Text_Description), typeof(Properties.Resources))]
        public string Text { get; set; }
        
        [LocalizableScreenName(nameof(Properties.Resources.ClickToolBarButton_Index_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.ClickToolBarButton_Index_Description), typeof(Properties.Resources))]
        public int? Index { get; set; } = -1;


        [LocalizableScreenName(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_ScreenName), typeof(global::Desktop.Core.Properties.Resources))]
        [LocalizableDescription(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_Description), typeof(global::Desktop.Core.Properties.Resources))]
        [Options(0)]
        public int SearchTimeout { get; set; } = 4;

        public override void Execute(int? optionID)
        {
            // This has to run before validation, which compares Index with -1, and before the
            // (int) cast below, which would throw on null.
            Index ??= -1;
            ValidateArguments(optionID);

            var provider = new Core.Sap.SapGuiProvider(SearchTimeout);
            UIElement element;
            if (optionID == 0)
            {
                // The lookup checks for pause or cancel each time it runs and counts as done once
                // it yields a non-null element. Result blocks until the helper finishes, and its
                // second item is the element, or null after a timeout.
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

            // A search that found nothing ends here, before any toolbar work.
            if (element is null)
            {
                throw new Exception(global::Desktop.Core.Properties.Resources.Message_ElementNotFound);
            }

            HighliteOnDebugAsync(element).Wait();

            if (element is IToolbar toolBarElement)
            {
                try
                {
                    // Index -1 selects the tooltip path; any other value, for example 3, is passed
                    // on as the button index.
                    if (Index == -1)
                    {
                        toolBarElement.PressToolbarButtonByTooltip(Text);
                    }
                    else
                    {
                        toolBarElement.PressToolbarButtonByIndex((int)Index);
                    }
                }
                catch
                {
                    // A button that the toolbar rejects releases the element before the error goes on.
                    DisposeElementThatWasFound(optionID, element);
                    throw;
                }
            }
            else
            {
                // The element is released before throwing, because nothing after this point runs.
                DisposeElementThatWasFound(optionID, element);
                throw new Exception(Properties.Resources.ClickToolBarButton_Error_DoesNotSupportedWorkWithToolbar);
            }

            // On a normal exit, an element found by XPath is released once the button has been
            // pressed.
            DisposeElementThatWasFound(optionID, element);
        }
        /// <summary>
        /// Disposes the element only in option 0, where this activity found the element and so owns
        /// it.
        /// </summary>
        internal void DisposeElementThatWasFound(int? optionID, UIElement element)
        {
            if (optionID == 0)
            {
                element.Dispose();
            }
        }
        /// <summary>
        /// Throws when neither a tooltip nor an index is given, or when the element source for the
        /// chosen option is missing. Any option other than 1, including null, requires XPath.
        /// </summary>
        internal void ValidateArguments(int? optionID)
        {
            if (Index == -1 && string.IsNullOrEmpty(Text))
            {
                throw new Exception(Properties.Resources.ClickToolBarButton_ErrorTextOrIndex);
            }

            if (optionID == 1)
            {
                if (Element == null)
                {
                    throw new Exception(Properties.Resources.ClickToolBarButton_ErrorElementNull);
                }
            }
            else if (string.IsNullOrEmpty(XPath))
            {
                throw new Exception(Properties.Resources.ClickToolBarButton_ErrorXpathNull);
            }
        }

        /// <summary>
        /// Option 0 has its own text; every other value, including null, falls back to the option 1
        /// text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            return optionID switch
            {
                0 => Properties.Resources.ClickToolBarButton_Representation_Option0,
                _ => Properties.Resources.ClickToolBarButton_Representation_Option1,
            };
        }
    }
}
