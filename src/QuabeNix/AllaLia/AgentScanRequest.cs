using System;

namespace QuabeNix.AllaLia;

/// <summary>Server asks for an inventory scan; Data is the gzip-compressed scanner input database.</summary>
[Serializable]
public sealed class AgentScanRequest : IAgentMessage
{
    public AgentScanRequest(ComputerScanId id, byte[] data)
    {
        Id = id;
        Data = data;
    }

    public byte[] Data { get; }

    public ComputerScanId Id { get; }
}
