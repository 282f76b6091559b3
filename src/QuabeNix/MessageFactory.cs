using System;
using QuabeNix.Agent;
using QuabeNix.Data;

namespace QuabeNix;

/// <summary>The framework's IMessageFactory, registered by the product assemblies.</summary>
internal sealed class MessageFactory : IMessageFactory
{
    public IAgentMessage CreateAgentMessage(IBundledMessage message, IRsaPublicKey serverPublicKey) => throw new NotSupportedException();
    public IBundledMessage CreateBundledMessage(IAgentMessage message, Guid agentId, IRsaPublicKey serverPublicKey) => throw new NotSupportedException();
    public IBundledMessage CreateBundledMessage(Guid agentId, IRsaPublicKey serverPublicKey, byte[] data, byte[] signature, AgentStatus status) => throw new NotSupportedException();
    public IBundledMessage CreateEmptyMessage(Guid agentId, IRsaPublicKey serverPublicKey) => throw new NotSupportedException();
}
