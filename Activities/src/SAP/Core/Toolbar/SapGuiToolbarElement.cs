/*
 * Presses buttons and picks context menu items of a SAP GUI toolbar, by button index or by
 * tooltip; IndexOf turns a tooltip into the index of the first button whose tooltip equals it
 * exactly, case included, and throws ArgumentException when none does.
 */
using System;
using SapGui;

namespace Activities.SAP.Core.Toolbar;

/// <summary>
/// A toolbar of SAP GUI. A tooltip picks the first button that has it.
/// </summary>
public class SapGuiToolbarElement : SapGuiElement, IToolbar
{
    public SapGuiToolbarElement(GuiToolbar toolbar) : base(toolbar)
    {
    }

    private GuiToolbar Toolbar => (GuiToolbar)Component;

    public void PressToolbarButtonByIndex(int index)
    {
        Toolbar.PressButton(index);
    }

    public void PressToolbarButtonByTooltip(string tooltip)
    {
        Toolbar.PressButton(IndexOf(tooltip));
    }

    public void PressToolbarContextItemByText(int index, string contextMenuName)
    {
        Toolbar.SelectContextMenuItemByText(index, contextMenuName);
    }

    public void PressToolbarContextItemByText(string tooltip, string contextMenuName)
    {
        Toolbar.SelectContextMenuItemByText(IndexOf(tooltip), contextMenuName);
    }

    private int IndexOf(string tooltip)
    {
        // With no buttons the loop does not run and the throw follows.
        for (var index = 0; index < Toolbar.ButtonCount; index++)
        {
            if (Toolbar.GetButtonTooltip(index) == tooltip)
            {
                return index;
            }
        }
        throw new ArgumentException(tooltip);
    }
}
