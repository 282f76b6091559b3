using System;
using QuabeNix.Agent;
using QuabeNix.Data;

namespace QuabeNix;

public interface IMessageFactory
{
    /// <summary>
    /// MessageFactory returns null for a poll. A bundle with a queue status must verify against
    /// serverPublicKey.
    /// </summary>
    IAgentMessage CreateAgentMessage(IBundledMessage message, IRsaPublicKey serverPublicKey);
    IBundledMessage CreateBundledMessage(IAgentMessage message, Guid agentId, IRsaPublicKey serverPublicKey);
    IBundledMessage CreateBundledMessage(Guid agentId, IRsaPublicKey serverPublicKey, byte[] data, byte[] signature, AgentStatus status);
    IBundledMessage CreateEmptyMessage(Guid agentId, IRsaPublicKey serverPublicKey);
}
