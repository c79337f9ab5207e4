// Part of the Master stand-in: the hub agents connect to. It records what each agent sends, by
// the machine key of its token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Agent.Core.LogModels;
using Microsoft.AspNetCore.SignalR;

namespace Master;

public partial class AgentHub : Hub
{
    private readonly MasterStore _store;

    public AgentHub(MasterStore store)
    {
        _store = store;
    }

    private AgentRecord Agent => _store.Agent(Context.User.Identity.Name);

    public override Task OnConnectedAsync()
    {
        Agent.ConnectionId = Context.ConnectionId;
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        if (Agent.ConnectionId == Context.ConnectionId)
            Agent.ConnectionId = null;
        return Task.CompletedTask;
    }

    public string Version(string agentVersion)
    {
        Agent.AgentVersion = agentVersion;
        return _store.Version;
    }

    public void UpdateAgentInfoExtAsync(JsonElement info) => Agent.Info = info.ToString();

    public void UpdateAgentInfo(Dictionary<string, string> info) => Agent.Info = JsonSerializer.Serialize(info);

    public void SendLogMessage(string timeCreated, string level, string message) => AddLog(timeCreated, level, message);

    public void SendLogMessages(LogsBatch batch)
    {
        foreach (var log in batch.LogMessages)
            AddLog(log.Date.ToString("O"), log.Level, log.Message);
    }

    public void OnRobotFinished(string scriptParams) => AddReport($"OnRobotFinished {scriptParams}");

    public void OnRobotStoped(string message) => AddReport($"OnRobotStoped {message}");

    public void OnRobotException(string message) => AddReport($"OnRobotException {message}");

    public void OnRobotNoVacantLicense(string message) => AddReport($"OnRobotNoVacantLicense {message}");

    public void OnAgentDisconnectByUser() => AddReport("OnAgentDisconnectByUser");

    /// <summary>
    /// This stand-in has no licences to hand out: it always answers that none is free.
    /// </summary>
    public string GetLicense()
    {
        lock (Agent)
            Agent.LicenseRequests++;
        return null;
    }

    public void Heartbeat(long taskId)
    {
        lock (Agent)
            Agent.Heartbeats.Add(taskId);
    }

    private void AddLog(string timeCreated, string level, string message)
    {
        lock (Agent)
            Agent.Log.Add($"{timeCreated} {level} {message}");
    }

    private void AddReport(string report)
    {
        lock (Agent)
            Agent.Reports.Add(report.TrimEnd());
    }
}
