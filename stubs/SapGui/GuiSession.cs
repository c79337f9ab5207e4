// Stand-in for SAP GUI's scripting engine: a session of a connection.
namespace SapGui;

public class GuiSession : GuiComponent
{
    internal GuiSession(string id, int connection, int session, string path, string type) : base(id, connection, session, path, type)
    {
    }

    public void StartTransaction(string transaction)
    {
        Change((session, settings) => session.StartTransaction(settings, transaction));
    }
}
