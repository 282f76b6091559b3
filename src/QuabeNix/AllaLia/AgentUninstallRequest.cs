using System;

namespace QuabeNix.AllaLia;

/// <summary>Asks the agent with AgentId to uninstall itself.</summary>
[Serializable]
public sealed class AgentUninstallRequest : IAgentMessage
{
    public AgentUninstallRequest(Guid agentId)
    {
        AgentId = agentId;
        Created = DateTime.UtcNow;
    }

    public Guid AgentId { get; }

    public DateTime Created { get; }
}
