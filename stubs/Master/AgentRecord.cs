// Part of the Master stand-in: what it holds of one agent.
using System.Collections.Generic;

namespace Master;

public class AgentRecord
{
    /// <summary>
    /// The agent hub connection while the agent is connected; null otherwise.
    /// </summary>
    public string ConnectionId { get; set; }

    public string AgentVersion { get; set; }

    /// <summary>
    /// The agent info as JSON, in the form the agent sent it.
    /// </summary>
    public string Info { get; set; }

    public List<string> Log { get; } = new();

    /// <summary>
    /// The reports in the order they came, such as "OnRobotFinished {json}".
    /// </summary>
    public List<string> Reports { get; } = new();

    public List<long> Heartbeats { get; } = new();

    public int LicenseRequests { get; set; }

    public bool IsProjectHubConnected { get; set; }

    /// <summary>
    /// Whether the running task is asked to stop at its next safe point.
    /// </summary>
    public bool SoftStop { get; set; }
}
