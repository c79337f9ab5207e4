using System;
using Activities.SAP.Core;

namespace Activities.Desktop;

/// <summary>
/// Puts the text into a SAP GUI field.
/// </summary>
public class EnterTextElement : XPathSearchBaseActivity
{
    public string Text { get; set; }

    public override void Execute(int? optionID)
    {
        var element = FindElement() as SapGuiElement ?? throw new Exception(global::Desktop.Core.Properties.Resources.Message_ElementNotFound);
        element.Text = Text;
    }
}
