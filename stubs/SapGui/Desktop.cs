// Stand-in for the desktop around SAP GUI, with its mouse and keyboard: the SAP Logon window
// lists the systems, and a click on one opens its logon screen; the error window of an unknown
// system; a window for each session; ENTER on a logon screen logs on with what its fields hold.
using System.Collections.Generic;
using System.Drawing;

namespace SapGui;

public static class Desktop
{
    /// <summary>
    /// The desktop, whose children are the open windows.
    /// </summary>
    public static DesktopElement Root => Build(State.Read(), Settings.Load());

    /// <summary>
    /// A left click at the point of the screen.
    /// </summary>
    public static void Click(int x, int y)
    {
        var settings = Settings.Load();
        State.Change(state =>
        {
            ElementAt(Build(state, settings), x, y)?.Clicked?.Invoke(state);
            return 0;
        });
    }

    /// <summary>
    /// Presses the key, by name, in the focused window.
    /// </summary>
    public static void PressKey(string key)
    {
        var settings = Settings.Load();
        State.Change(state =>
        {
            if (key == "ENTER" && state.FocusedConnection >= 0)
            {
                var connection = state.Connections[state.FocusedConnection];
                var session = connection.Sessions[0];
                if (session.Transaction is null)
                {
                    var fields = session.Fields;
                    session.Logon(settings, connection.Sid, fields.GetValueOrDefault(State.Session.ClientField), fields.GetValueOrDefault(State.Session.UserField),
                        fields.GetValueOrDefault(State.Session.PasswordField), fields.GetValueOrDefault(State.Session.LanguageField));
                }
            }
            return 0;
        });
    }

    private static DesktopElement ElementAt(DesktopElement element, int x, int y)
    {
        if (!element.Bounds.Contains(x, y))
        {
            return null;
        }
        foreach (var child in element.Children)
        {
            var found = ElementAt(child, x, y);
            if (found is not null)
            {
                return found;
            }
        }
        return element;
    }

    private static DesktopElement Build(State state, Settings settings)
    {
        var desktop = new DesktopElement { ControlType = "Pane", Name = "Desktop", Bounds = new Rectangle(0, 0, 1920, 1080) };
        if (state.LogonWindowOpen)
        {
            var window = new DesktopElement { ControlType = "Window", Name = "SAP Logon", Bounds = new Rectangle(0, 0, 800, 600) };
            var list = new DesktopElement { ControlType = "List", Name = "Systems", Bounds = new Rectangle(10, 40, 780, 550) };
            for (var i = 0; i < settings.Systems.Count; i++)
            {
                var sid = settings.Systems[i].Sid;
                var bounds = new Rectangle(10, 40 + 60 * i, 780, 60);
                var item = new DesktopElement { ControlType = "ListItem", Name = settings.Systems[i].Description, Bounds = bounds, Clicked = s => s.Open(sid) };
                item.Children.Add(new DesktopElement { ControlType = "Text", Name = sid, Bounds = bounds, Clicked = s => s.Open(sid) });
                list.Children.Add(item);
            }
            window.Children.Add(list);
            desktop.Children.Add(window);
        }
        if (state.SystemError is not null)
        {
            var window = new DesktopElement { ControlType = "Window", Name = "SAP GUI", IsDialog = true, Bounds = new Rectangle(800, 0, 400, 150) };
            window.Children.Add(new DesktopElement { ControlType = "Text", ClassName = "Static", Name = state.SystemError, Bounds = new Rectangle(820, 40, 360, 40) });
            desktop.Children.Add(window);
        }
        foreach (var connection in state.Connections)
        {
            foreach (var session in connection.Sessions)
            {
                var title = session.Transaction is null ? "SAP" : settings.Transactions.Find(t => t.Code == session.Transaction)?.Title;
                desktop.Children.Add(new DesktopElement { ControlType = "Window", Name = title, ClassName = "SAP_FRONTEND_SESSION", Bounds = new Rectangle(0, 600, 1200, 480) });
            }
        }
        return desktop;
    }
}
