// Part of the Master stand-in: everything it holds, in memory.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using Core.Master.Projects;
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
    }

    /// <summary>
    /// The API version reported to agents.
    /// </summary>
    public string Version { get; }

    public Tokens Tokens { get; }

    /// <summary>
    /// The agents by machine key.
    /// </summary>
    public ConcurrentDictionary<string, AgentRecord> Agents { get; } = new();

    /// <summary>
    /// The project version packages (zip archives) by file id.
    /// </summary>
    public ConcurrentDictionary<string, ProjectVersionFile> Projects { get; } = new();

    public AgentRecord Agent(string machineKey) => Agents.GetOrAdd(machineKey, _ => new AgentRecord());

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
