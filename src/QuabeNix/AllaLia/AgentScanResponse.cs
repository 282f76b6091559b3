using System;

namespace QuabeNix.AllaLia;

public sealed class AgentScanResponse : IAgentMessage
{
    public AgentScanResponse(AgentScanRequest request, byte[] data, Exception error = null) { }
    public AgentScanResponse(Exception error) { }
    public Exception ScanError { get; }
}
