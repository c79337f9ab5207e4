// Stand-in for SAP GUI: what is open on the desktop (the logon window, a system error, the
// connections with their sessions), kept in the JSON file that SAPGUI_STATE names, else in
// sapgui.state.json in the temporary folder, so that the stand-in programs and the Robot share it.
// Delete the file to close everything.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace SapGui;

public class State
{
    public bool LogonWindowOpen { get; set; }

    /// <summary>
    /// The text of the error window that an unknown system opens.
    /// </summary>
    public string SystemError { get; set; }

    public List<Connection> Connections { get; set; } = new();

    /// <summary>
    /// The connection whose window has the keyboard focus, or -1.
    /// </summary>
    public int FocusedConnection { get; set; } = -1;

    private static string FilePath => Environment.GetEnvironmentVariable("SAPGUI_STATE") ?? Path.Combine(Path.GetTempPath(), "sapgui.state.json");

    public static State Read()
    {
        return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) : new State();
    }

    /// <summary>
    /// Reads, changes and writes the state while holding a lock file, so that processes take turns.
    /// </summary>
    public static T Change<T>(Func<State, T> change)
    {
        using var lockFile = Lock();
        var state = Read();
        var result = change(state);
        File.WriteAllText(FilePath + ".new", JsonSerializer.Serialize(state));
        File.Move(FilePath + ".new", FilePath, true);
        return result;
    }

    private static FileStream Lock()
    {
        while (true)
        {
            try
            {
                return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Opens a connection to the system with one session on its logon screen, and focuses it.
    /// </summary>
    public Session Open(string sid)
    {
        var session = new Session();
        Connections.Add(new Connection { Sid = sid, Sessions = { session } });
        FocusedConnection = Connections.Count - 1;
        return session;
    }

    public class Connection
    {
        public string Sid { get; set; }

        public List<Session> Sessions { get; set; } = new();
    }

    public class Session
    {
        public const string ClientField = "wnd[0]/usr/txtRSYST-MANDT";
        public const string UserField = "wnd[0]/usr/txtRSYST-BNAME";
        public const string PasswordField = "wnd[0]/usr/pwdRSYST-BCODE";
        public const string LanguageField = "wnd[0]/usr/txtRSYST-LANGU";

        public string Client { get; set; }

        public string User { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// The running transaction; null while the logon screen shows.
        /// </summary>
        public string Transaction { get; set; }

        /// <summary>
        /// The texts of the screen's fields and the keys of its combo boxes, by element id.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new();

        public Message Status { get; set; } = new();

        /// <summary>
        /// The elements of the screen that shows, by id below the session.
        /// </summary>
        public Dictionary<string, Settings.ScreenElement> Screen(Settings settings)
        {
            var elements = new List<Settings.ScreenElement>
            {
                new() { Id = "wnd[0]", Type = "GuiMainWindow" },
                new() { Id = "wnd[0]/sbar", Type = "GuiStatusbar" },
                new() { Id = "wnd[0]/tbar[0]/okcd", Type = "GuiOkCodeField" },
            };
            if (Transaction is null)
            {
                elements.Add(new() { Id = ClientField, Type = "GuiTextField" });
                elements.Add(new() { Id = UserField, Type = "GuiTextField" });
                elements.Add(new() { Id = PasswordField, Type = "GuiPasswordField" });
                elements.Add(new() { Id = LanguageField, Type = "GuiTextField" });
            }
            else
            {
                elements.AddRange(settings.Transactions.Single(t => t.Code == Transaction).Elements);
            }
            return elements.ToDictionary(e => e.Id);
        }

        /// <summary>
        /// Logs on when the client, user and password are the system's; else the logon screen
        /// shows the error in the status bar.
        /// </summary>
        public void Logon(Settings settings, string sid, string client, string user, string password, string language)
        {
            Fields[ClientField] = client;
            Fields[UserField] = user;
            Fields[LanguageField] = language;
            Fields.Remove(PasswordField);
            var known = settings.Systems.Single(s => s.Sid == sid).Clients.Find(c => c.Client == client);
            if (known is null)
            {
                Status = Message.Error($"Client {client} is not available in this system", "LOGON", "002", client);
            }
            else if (!known.Users.TryGetValue(user ?? string.Empty, out var expected) || expected != password)
            {
                Status = Message.Error("Name or password is incorrect (repeat logon)", "LOGON", "001", user);
            }
            else
            {
                (Client, User, Language, Transaction) = (client, user, language, "SESSION_MANAGER");
                Fields.Clear();
                Status = new Message();
            }
        }

        /// <summary>
        /// Starts the transaction, with or without a leading /n; an unknown one leaves the screen
        /// as it is, with an error in the status bar.
        /// </summary>
        public void StartTransaction(Settings settings, string code)
        {
            code = code.StartsWith("/n", StringComparison.OrdinalIgnoreCase) ? code[2..] : code;
            if (Transaction is null || settings.Transactions.All(t => t.Code != code.ToUpperInvariant()))
            {
                Status = Message.Error($"Transaction {code} does not exist", "TRAN", "001", code);
                return;
            }
            Transaction = code.ToUpperInvariant();
            Fields.Clear();
            Status = new Message();
        }
    }

    public class Message
    {
        /// <summary>
        /// S success, W warning, E error, A abort, I information, or empty when there is none.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public string Id { get; set; } = string.Empty;

        public string Number { get; set; } = string.Empty;

        public List<string> Data { get; set; } = new();

        public static Message Error(string text, string id, string number, string data) =>
            new() { Type = "E", Text = text, Id = id, Number = number, Data = { data } };

        public static Message Success(string text, string id, string number, string data) =>
            new() { Type = "S", Text = text, Id = id, Number = number, Data = { data } };
    }
}
