using System.Collections.Generic;
using SapGui;

namespace Activities.SAP.Core;

/// <summary>
/// The status bar of a SAP GUI window, with the message it shows.
/// </summary>
public class SapGuiStatusBarElement : SapGuiElement
{
    public SapGuiStatusBarElement(GuiStatusbar statusbar) : base(statusbar)
    {
    }

    public string MessageType => ((GuiStatusbar)Component).MessageType;

    public string MessageId => ((GuiStatusbar)Component).MessageId;

    public string MessageNumber => ((GuiStatusbar)Component).MessageNumber;

    public IEnumerable<string> GetMessageData()
    {
        return ((GuiStatusbar)Component).MessageParameters;
    }
}
