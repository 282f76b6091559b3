namespace QuabeNix.AllaLia;

public sealed class AgentHeartbeat : IAgentMessage
{
    public AgentHeartbeat(AgentScanResponse scan, string programFilesHash) { }
}
