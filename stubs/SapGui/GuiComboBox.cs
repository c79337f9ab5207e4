// Stand-in for SAP GUI's scripting engine: a combo box, whose key selects one of its entries.
using System;
using System.Collections.Generic;

namespace SapGui;

public class GuiComboBox : GuiComponent
{
    internal GuiComboBox(string id, int connection, int session, string path, string type) : base(id, connection, session, path, type)
    {
    }

    public string Key
    {
        get => base.Text;
        set => Change((session, settings) =>
        {
            if (!Element(session, settings).Entries.ContainsKey(value))
            {
                throw new ArgumentException($"The combo box {Name} has no entry with the key {value}.");
            }
            session.Fields[Path] = value;
        });
    }

    /// <summary>
    /// The text of the selected entry.
    /// </summary>
    public override string Text => Element(Session(State.Read()), Settings.Load()).Entries.GetValueOrDefault(Key) ?? string.Empty;
}
