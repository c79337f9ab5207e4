/*
 * Types the text held in a SecureString into a web element by reusing the base class routine.
 */
using Activities.Web.Properties;
using BR.Core.Attributes;
using BR.Enums;
using System.Net;
using System.Security;

namespace Activities.Web
{
    [LocalizableScreenName(nameof(Resources.SendSecureTextInElement_ScreenName), typeof(Resources))]
    [LocalizableDescription(nameof(Resources.SendSecureTextInElement_Description), typeof(Resources))]
    [Image(typeof(SendKeysInElement), "Activities.Web.Icons.type_text_secure.png")]
    [PathIndex(40, 120)]
    [Tags("Input", "Keyboard")]
    [PlatformCompatibility(PlatformCompatibilityTypes.Windows, PlatformCompatibilityTypes.Linux)]
    public class SendSecureTextInElement : SendKeysInElementBace
    {
        [LocalizableScreenName(nameof(Resources.SendSecureTextInElement_SecureString_ScreenName), typeof(Resources))]
        [LocalizableDescription(nameof(Resources.SendSecureTextInElement_SecureString_Description), typeof(Resources))]
        [IsRequired(true)]
        public SecureString Keys { get; set; }

        public override void Execute(int? optionID)
        {
            // NetworkCredential exposes the SecureString content as a plain string through
            // Password. The check flag is fixed to false, so the entered value is never read back
            // from the element and compared.
            var keys = new NetworkCredential(string.Empty, Keys).Password;
            SendKeys(keys, optionID, false);
        }

    }
}
