namespace QuabeNix.AllaLia;

public sealed class AgentScanRequest : IAgentMessage
{
    public byte[] Data { get; }
    public ComputerScanId Id { get; }
}
