using System;

namespace QuabeNix;

/// <summary>
/// The bundle the agent and the server exchange. Data holds one message serialized by
/// Streamer; a bundle from the server carries the server's signature over Data.
/// </summary>
[Serializable]
public sealed class BundledMessage : IBundledMessage
{
    public BundledMessage(Guid messageGuid, Guid agentId, string name, byte[] data, byte[] signature, OutstandingMessages outstandingMessages)
    {
        MessageGuid = messageGuid;
        AgentId = agentId;
        Name = name;
        Data = data ?? new byte[0];
        Signature = signature;
        OutstandingMessages = outstandingMessages;
        Created = DateTime.UtcNow;
    }

    public Guid MessageGuid { get; }

    public Guid AgentId { get; }

    /// <summary>The type name of the message inside, for logs.</summary>
    public string Name { get; }

    public DateTime Created { get; }

    public byte[] Data { get; }

    public byte[] Signature { get; }

    public BundledMessageExtended Extended { get; } = new BundledMessageExtended();

    public OutstandingMessages OutstandingMessages { get; }

    public override string ToString() => $"{Name} {MessageGuid}";
}
