using System;

namespace QuabeNix.AllaLia;

/// <summary>Periodic agent → server liveness message, with the heartbeat scan when one ran.</summary>
[Serializable]
public sealed class AgentHeartbeat : IAgentMessage
{
    public AgentHeartbeat(AgentScanResponse scan, string programFilesHash)
    {
        Scan = scan;
        ProgramFilesHash = programFilesHash;
        Created = DateTime.UtcNow;
    }

    public AgentScanResponse Scan { get; }

    public string ProgramFilesHash { get; }

    public DateTime Created { get; }
}
