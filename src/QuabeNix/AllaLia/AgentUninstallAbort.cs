using System;

namespace QuabeNix.AllaLia;

/// <summary>Cancels a pending uninstall; the agent only acknowledges it.</summary>
[Serializable]
public sealed class AgentUninstallAbort : IAgentMessage
{
}
