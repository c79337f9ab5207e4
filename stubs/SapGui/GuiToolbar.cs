// Stand-in for SAP GUI's scripting engine: a toolbar whose buttons, and the items of their context
// menus, send a function code. The session answers a function code with a success message.
using System;

namespace SapGui;

public class GuiToolbar : GuiComponent
{
    internal GuiToolbar(string id, int connection, int session, string path, string type) : base(id, connection, session, path, type)
    {
    }

    public int ButtonCount => Element(Session(State.Read()), Settings.Load()).Buttons.Count;

    public string GetButtonTooltip(int index) => Element(Session(State.Read()), Settings.Load()).Buttons[index].Tooltip;

    public void PressButton(int index)
    {
        Change((session, settings) => Send(session, Element(session, settings).Buttons[index].Function));
    }

    /// <summary>
    /// Opens the context menu of the button and selects the item with the text.
    /// </summary>
    public void SelectContextMenuItemByText(int index, string text)
    {
        Change((session, settings) =>
        {
            var menu = Element(session, settings).Buttons[index].Menu;
            if (!menu.TryGetValue(text, out var function))
            {
                throw new ArgumentException($"The context menu of button {index} has no item {text}.");
            }
            Send(session, function);
        });
    }

    private static void Send(State.Session session, string function)
    {
        session.Status = State.Message.Success($"Function {function} executed", "GUI", "001", function);
    }
}
