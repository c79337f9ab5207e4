// Stand-in for the SAP Logon program and for sapshcut. Without arguments it opens the SAP Logon
// window. With -system=, -client=, -user=, -password= and -language= it opens the system and logs
// on, as sapshcut does; a system that is not in the settings opens an error window instead.
using System;
using System.Collections.Generic;

namespace SapGui;

internal static class Program
{
    private static void Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        foreach (var arg in args)
        {
            var parts = arg.TrimStart('-').Split('=', 2);
            options[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
        }
        var settings = Settings.Load();
        State.Change(state =>
        {
            if (!options.TryGetValue("system", out var sid))
            {
                state.LogonWindowOpen = true;
            }
            else if (settings.Systems.Exists(s => s.Sid == sid))
            {
                state.Open(sid).Logon(settings, sid, options.GetValueOrDefault("client"), options.GetValueOrDefault("user"), options.GetValueOrDefault("password"), options.GetValueOrDefault("language"));
            }
            else
            {
                state.SystemError = $"System ID {sid} is unknown";
            }
            return 0;
        });
    }
}
