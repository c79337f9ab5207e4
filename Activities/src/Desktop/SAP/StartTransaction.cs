/*
 * Starts an SAP transaction by its code through a new SapGuiProvider. It has no options and no
 * element lookup. Execute passes Transaction to the provider unchanged, with no check for null or
 * empty.
 */
using Activities.Desktop;
using Activities.SAP;
using BR.Core.Attributes;

namespace Activities.Desktop.SAP
{
    using Properties = global::Activities.SAP.Properties;

    [LocalizableScreenName(nameof(Properties.Resources.StartTransaction_ScreenName), typeof(Properties.Resources))]
    [LocalizableDescription(nameof(Properties.Resources.StartTransaction_Description), typeof(Properties.Resources))]
    [LocalizableRepresentation(nameof(Properties.Resources.StartTransaction_Representation), typeof(Properties.Resources))]
    [LocalizablePath(nameof(Properties.Resources.SapActivity_Path), typeof(Properties.Resources))]
    [Image(typeof(BaseSapActivity), "Activities.SAP.Icons.sap.png")]
    [PathIndex(30 + 240, 160)]
    public class StartTransaction : BaseRemoteSapActivity
    {
        [LocalizableScreenName(nameof(Properties.Resources.StartTransaction_Transaction_ScreenName), typeof(Properties.Resources))]
        [LocalizableDescription(nameof(Properties.Resources.StartTransaction_Transaction_Description), typeof(Properties.Resources))]
        public string Transaction { get; set; }

        /// <summary>
        /// The parameterless provider constructor is used, as no element is searched for here.
        /// </summary>
        public override void Execute(int? optionID)
        {
            var provider = new Core.Sap.SapGuiProvider();
            provider.StartTransaction(Transaction);
        }
    }
}
