using System;

namespace QuabeNix;

public interface IInboundMessageQueue
{
    void Enqueue(IBundledMessage message);
    void Fail(IBundledMessage message, Exception error);
    void Finish(IBundledMessage message);
    /// <summary>
    /// Takes the guids that the server still counts as outstanding for the agent.
    /// </summary>
    void Reconcile(Guid agentId, OutstandingMessages outstanding);
}
