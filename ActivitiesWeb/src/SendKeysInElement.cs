/*
 * Types the Keys text into a web element through the SendKeys routine of its base class. It can
 * optionally confirm afterwards that the element's text contains what was typed.
 */
using Activities.Web.Properties;
using BR.Core.Attributes;
using BR.Engine;
using BR.Enums;

namespace Activities.Web
{
    [LocalizableScreenName(nameof(Resources.SendKeysInElement_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.SendKeysInElement_Description), typeof(Resources))]
    [Image(typeof(SendKeysInElement), "Activities.Web.Icons.type_text.png")]
    [PathIndex(40, 110)]
    [Tags("Input", "Keyboard")]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class SendKeysInElement : SendKeysInElementBace
    {
        [LocalizableScreenName(nameof(Resources.SendKeysInElement_Keys_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.SendKeysInElement_Keys_Description), typeof(Resources))]
        [IsRequired(true)]
        public string Keys { get; set; }
        /// <summary>
        /// When true, the base routine throws if the element's text does not contain Keys after
        /// typing.
        /// </summary>
        [LocalizableScreenName(nameof(Resources.SendKeysInElement_CheckingValue_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.SendKeysInElement_CheckingValue_Description), typeof(Resources))]
        public bool ValueCheck { get; set; } = false;

        public override void Execute(int? optionID)
        {
            // optionID picks how the element is obtained: 0 searches the page and 1 uses a
            // supplied element.
            SendKeys(Keys, optionID, ValueCheck);
        }
    }
}
