// Stand-in for SAP GUI's scripting engine: an element of a session's screen. Each call reads the
// shared state, so an element found earlier sees what changed since.
using System;
using System.Collections.Generic;

namespace SapGui;

public class GuiComponent
{
    private readonly int _connection;
    private readonly int _session;

    internal GuiComponent(string id, int connection, int session, string path, string type)
    {
        (Id, _connection, _session, Path, Type) = (id, connection, session, path, type);
    }

    public string Id { get; }

    public string Type { get; }

    /// <summary>
    /// The id below the session, such as wnd[0]/usr/txtNAME.
    /// </summary>
    protected string Path { get; }

    /// <summary>
    /// The last part of the id, such as txtNAME.
    /// </summary>
    public string Name => Id[(Id.LastIndexOf('/') + 1)..];

    public virtual string Text
    {
        get => Session(State.Read()).Fields.GetValueOrDefault(Path) ?? string.Empty;
        set => Change((session, _) => session.Fields[Path] = value);
    }

    protected State.Session Session(State state) => state.Connections[_connection].Sessions[_session];

    /// <summary>
    /// The settings of this element on the screen that shows now.
    /// </summary>
    protected Settings.ScreenElement Element(State.Session session, Settings settings) =>
        session.Screen(settings).GetValueOrDefault(Path) ?? throw new InvalidOperationException($"The element {Id} is no longer on the screen.");

    protected void Change(Action<State.Session, Settings> change)
    {
        var settings = Settings.Load();
        State.Change(state =>
        {
            change(Session(state), settings);
            return 0;
        });
    }
}
