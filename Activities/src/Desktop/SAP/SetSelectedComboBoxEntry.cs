/*
 * Selects the entry with key EntryKey in a SAP GUI combo box. Execute gets the element in one of
 * two ways: option 0 polls its XPath through SapGuiProvider for up to SearchTimeout seconds, and
 * option 1 uses the supplied Element. It then highlights the element and calls SelectEntry when
 * the element is a combo box. Only an element found by search (option 0) is disposed, whether
 * selection succeeds, fails or the element is of the wrong type. A supplied Element is never
 * disposed here.
 */
using Activities.Desktop.Core;
using Activities.Desktop.Core.Helpers;
using Activities.Desktop.Core.Sap;
using Activities.SAP;
using Activities.SAP.Properties;
using BR.Core.Attributes;
using System;
using System.Threading;
using Desktop.Core;
using Desktop.Core.Properties;
using Resources = Activities.SAP.Properties.Resources;

namespace Activities.Desktop.Sap
{
    [LocalizableScreenName(nameof(Resources.Sap_SetSelectedComboBoxEntry_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.Sap_SetSelectedComboBoxEntry_Description), typeof(Resources))]
    [LocalizableOptionList(typeof(Resources), nameof(Resources.Sap_GetText_Option0), nameof(Resources.Sap_GetText_Option1))]
    [LocalizableOptionsDescriptions(typeof(Resources), nameof(Resources.Sap_GetText_Option0_Description), nameof(Resources.Sap_GetText_Option1_Description))]
    [PathIndex(270, 130)]
    public class SetSelectedComboBoxEntry : BaseSapActivity
    {
        [LocalizableScreenName(nameof(Resources.Sap_SetSelectedComboBoxEntry_Element_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.Sap_SetSelectedComboBoxEntry_Element_Description), typeof(Resources))]
        [Options(1)]
        [IsRequired]
        public UIElement Element { get; set; }

        [LocalizableScreenName(nameof(Resources.Sap_SetSelectedComboBoxEntry_EntryKey_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.Sap_SetSelectedComboBoxEntry_EntryKey_Description), typeof(Resources))]
        [IsRequired]
        public string EntryKey { get; set; }

        /// <summary>
        /// The default of 4 seconds is used both to construct the provider and as the length of the
        /// polling loop.
        /// </summary>
        [LocalizableScreenName(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_ScreenName),
            typeof(global::Desktop.Core.Properties.Resources))]
        [LocalizableDescription(nameof(global::Desktop.Core.Properties.Resources.XPathSearchBaseActivity_SearchTimeout_Description),
            typeof(global::Desktop.Core.Properties.Resources))]
        [Options(0)]
        public int SearchTimeout { get; set; } = 4;

        public override void Execute(int? optionID)
        {
            var sapGuiProvider = new SapGuiProvider(SearchTimeout);

            UIElement element;
            if (optionID == 0)
            {
                // The token is captured once, so every retry of the polling delegate shares it.
                // Item2 of the result is the element, or null when time ran out.
                var token = this.CancellationToken;
                element = TimeoutHelper.DoWithTimeoutAsync(()=>
                    {
                        CheckPauseOrCancel();
                        return sapGuiProvider.GetElementByXPathAsync(this.XPath, token);
                    },
                    (elem) => (elem != null), TimeSpan.FromSeconds(this.SearchTimeout)).Result.Item2;
            }
            else element = Element;

            // The highlight runs before the switch, so it also runs when the element is null.
            HighliteOnDebugAsync(element).Wait();
            switch (element)
            {
                // When SelectEntry throws, a searched element is disposed and the original
                // exception is rethrown unchanged.
                case SapGuiComboBoxElement comboBox:
                    try
                    {
                        comboBox.SelectEntry(EntryKey);
                    }
                    catch
                    {
                        if (optionID == 0)
                            element.Dispose();
                        throw;
                    }
                    break;
                // No element means nothing needs disposing, so the method throws directly.
                case null:
                    throw new Exception(global::Desktop.Core.Properties.Resources.Message_ElementNotFound);
                default:
                    if (optionID == 0)
                        element.Dispose();
                    throw new InvalidOperationException(Resources.Exception_ElementIsNotComboBox);
            }

            // An entry that can't be selected and an element that is not a combo box release the
            // element found before they throw.
            if (optionID == 0)
                element.Dispose();
        }

        /// <summary>
        /// Every option other than 0, null included, gets the option 1 text.
        /// </summary>
        public override string GetRepresentation(int? optionID)
        {
            if (optionID == 0)
                return Resources.Sap_SetSelectedComboBoxEntry_Representation_Option0;

            return Resources.Sap_SetSelectedComboBoxEntry_Representation_Option1;
        }
    }
}
