using System;

namespace QuabeNix.AllaLia;

public sealed class AgentUninstallRequest : IAgentMessage
{
    public AgentUninstallRequest(Guid agentId) { }
    public Guid AgentId { get; }
    public DateTime Created { get; }
}
