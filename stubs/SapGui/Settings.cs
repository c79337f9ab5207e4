// Stand-in for SAP GUI: the systems with their clients, users and passwords, and the transactions
// with the elements of their screens, read from the JSON file that SAPGUI_SETTINGS names, else from
// sapgui.json beside this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SapGui;

public class Settings
{
    public List<SapSystem> Systems { get; set; } = new();

    public List<Transaction> Transactions { get; set; } = new();

    public static Settings Load()
    {
        var path = Environment.GetEnvironmentVariable("SAPGUI_SETTINGS") ?? Path.Combine(AppContext.BaseDirectory, "sapgui.json");
        return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
    }

    public class SapSystem
    {
        public string Sid { get; set; }

        public string Description { get; set; }

        public List<SapClient> Clients { get; set; } = new();
    }

    public class SapClient
    {
        public string Client { get; set; }

        /// <summary>
        /// Passwords by user name.
        /// </summary>
        public Dictionary<string, string> Users { get; set; } = new();
    }

    public class Transaction
    {
        public string Code { get; set; }

        public string Title { get; set; }

        public List<ScreenElement> Elements { get; set; } = new();
    }

    /// <summary>
    /// An element of a screen, by its id below the session, such as wnd[0]/usr/txtNAME.
    /// </summary>
    public class ScreenElement
    {
        public string Id { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// The texts of a combo box's entries by key.
        /// </summary>
        public Dictionary<string, string> Entries { get; set; } = new();

        public List<ToolbarButton> Buttons { get; set; } = new();
    }

    public class ToolbarButton
    {
        public string Function { get; set; }

        public string Tooltip { get; set; }

        /// <summary>
        /// The function codes of the context menu's items by text.
        /// </summary>
        public Dictionary<string, string> Menu { get; set; } = new();
    }
}
