using Activities.Desktop.Core;
using SapGui;

namespace Activities.SAP.Core;

/// <summary>
/// An element of SAP GUI, through its scripting engine.
/// </summary>
public class SapGuiElement : UIElement
{
    public SapGuiElement(GuiComponent component)
    {
        Component = component;
    }

    protected GuiComponent Component { get; }

    public override string Name => Component.Name;

    public string Text
    {
        get => Component.Text;
        set => Component.Text = value;
    }
}
