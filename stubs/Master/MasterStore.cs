// Part of the Master stand-in: everything it holds, in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BR.Master.Data;
using Core.Master.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

namespace Master;

public class MasterStore
{
    public MasterStore(IConfiguration configuration)
    {
        var settings = configuration.GetSection("Master");
        Version = settings["Version"] ?? "1.42.0";
        Tokens = new Tokens(
            (settings["MachineKeys"] ?? "agent-1").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            TimeSpan.FromMinutes(settings.GetValue("TokenMinutes", 60.0)));
        Idp = new Idp((settings["Idp"] ?? "invoices").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// The API version reported to agents.
    /// </summary>
    public string Version { get; }

    public Tokens Tokens { get; }

    public Queues Queues { get; } = new();

    public Idp Idp { get; }

    /// <summary>
    /// Values and credentials (Type Credential), by id and by key.
    /// </summary>
    public List<DataModel> Data { get; } = new();

    /// <summary>
    /// The agents by machine key.
    /// </summary>
    public ConcurrentDictionary<string, AgentRecord> Agents { get; } = new();

    /// <summary>
    /// The project version packages (zip archives) by file id.
    /// </summary>
    public ConcurrentDictionary<string, ProjectVersionFile> Projects { get; } = new();

    public AgentRecord Agent(string machineKey) => Agents.GetOrAdd(machineKey, _ => new AgentRecord());

    /// <summary>
    /// The data element that matches: a credential or a value as asked, or either when null.
    /// </summary>
    public DataModel FindData(Func<DataModel, bool> match, string name, bool? credential)
    {
        lock (Data)
        {
            return Data.SingleOrDefault(data => match(data) && (credential is null || credential == (data.Type == DataType.Credential)))
                ?? throw new HubException($"Unknown {(credential == true ? "credential" : "data")} {name}");
        }
    }

    public void UpdateOrCreateData(DataModel data)
    {
        lock (Data)
        {
            var kept = Data.SingleOrDefault(kept => kept.Key == data.Key);
            if (kept is null)
            {
                data.Id = Data.Count + 1;
                Data.Add(data);
                return;
            }

            kept.Value = data.Value;
            kept.Type = data.Type;
            kept.Description = data.Description;
        }
    }

    public ProjectVersionFile AddProject(byte[] data)
    {
        var project = new ProjectVersionFile
        {
            Id = Guid.NewGuid().ToString("N"),
            Hash = Convert.ToHexString(SHA256.HashData(data)),
            Data = data
        };
        Projects[project.Id] = project;
        return project;
    }
}
