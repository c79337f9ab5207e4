// Stand-in for SAP GUI's scripting engine: the status bar with the session's last message.
using System.Collections.Generic;

namespace SapGui;

public class GuiStatusbar : GuiComponent
{
    internal GuiStatusbar(string id, int connection, int session, string path, string type) : base(id, connection, session, path, type)
    {
    }

    public override string Text => Message.Text;

    public string MessageType => Message.Type;

    public string MessageId => Message.Id;

    public string MessageNumber => Message.Number;

    public IReadOnlyList<string> MessageParameters => Message.Data;

    private State.Message Message => Session(State.Read()).Status;
}
