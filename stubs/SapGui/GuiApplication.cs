// Stand-in for SAP GUI's scripting engine: finds the elements of the open sessions by id, such as
// /app/con[0]/ses[0]/wnd[0]/sbar.
using System.Text.RegularExpressions;

namespace SapGui;

public static class GuiApplication
{
    /// <summary>
    /// The session or the element of a session's screen with the id, or null when none is open.
    /// </summary>
    public static GuiComponent FindById(string id)
    {
        var match = Regex.Match(id, @"^/app/con\[(\d+)\]/ses\[(\d+)\](?:/(.+))?$");
        if (!match.Success)
        {
            return null;
        }
        var (connection, session, path) = (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), match.Groups[3].Value);
        var state = State.Read();
        if (connection >= state.Connections.Count || session >= state.Connections[connection].Sessions.Count)
        {
            return null;
        }
        if (path.Length == 0)
        {
            return new GuiSession(id, connection, session, path, "GuiSession");
        }
        if (!state.Connections[connection].Sessions[session].Screen(Settings.Load()).TryGetValue(path, out var element))
        {
            return null;
        }
        return element.Type switch
        {
            "GuiStatusbar" => new GuiStatusbar(id, connection, session, path, element.Type),
            "GuiComboBox" => new GuiComboBox(id, connection, session, path, element.Type),
            "GuiToolbar" => new GuiToolbar(id, connection, session, path, element.Type),
            _ => new GuiComponent(id, connection, session, path, element.Type),
        };
    }
}
