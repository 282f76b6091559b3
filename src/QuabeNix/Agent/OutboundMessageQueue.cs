using System;

namespace QuabeNix.Agent;

public abstract class OutboundMessageQueue : IOutboundMessageQueue
{
    protected OutboundMessageQueue(IAgentDatabase database, IMessageFactory messageFactory, IMessageQueueLog queueLog) { }
    protected IMessageFactory MessageFactory { get; }
    protected IMessageQueueLog QueueLog { get; }
    public virtual void Enqueue(IBundledMessage message) => throw new NotSupportedException();
    public void Fail(IBundledMessage message, Exception error = null) => throw new NotSupportedException();
    protected IBundledMessage GetNextEnqueuedMessage(Guid? agentId) => throw new NotSupportedException();
    public void Reconcile(Guid agentId, OutstandingMessages outstanding) => throw new NotSupportedException();
}
