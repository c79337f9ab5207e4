using Activities.SAP.Core;
using SapGui;

namespace Activities.Desktop.Core.Sap;

/// <summary>
/// A combo box of SAP GUI.
/// </summary>
public class SapGuiComboBoxElement : SapGuiElement
{
    public SapGuiComboBoxElement(GuiComboBox comboBox) : base(comboBox)
    {
    }

    public void SelectEntry(string key)
    {
        ((GuiComboBox)Component).Key = key;
    }
}
