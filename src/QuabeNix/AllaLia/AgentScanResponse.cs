using System;

namespace QuabeNix.AllaLia;

/// <summary>Agent → server scan result: the result database bytes and/or the scan error.</summary>
[Serializable]
public sealed class AgentScanResponse : IAgentMessage
{
    public AgentScanResponse(AgentScanRequest request, byte[] data, Exception error = null)
    {
        RequestId = request?.Id;
        Data = data;
        // The response travels through the binary serializer, which refuses exception types
        // that are not serializable; those travel as a plain exception with the full text.
        ScanError = error == null || error.GetType().IsSerializable ? error : new Exception(error.ToString());
    }

    public AgentScanResponse(Exception error)
        : this(null, null, error)
    {
    }

    /// <summary>The id of the request answered, or null for a heartbeat scan.</summary>
    public ComputerScanId RequestId { get; }

    public byte[] Data { get; }

    public Exception ScanError { get; }
}
