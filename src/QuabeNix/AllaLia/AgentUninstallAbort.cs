namespace QuabeNix.AllaLia;

public sealed class AgentUninstallAbort : IAgentMessage
{
}
