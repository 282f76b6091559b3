using System;

namespace QuabeNix.Agent;

public abstract class InboundMessageQueue : IInboundMessageQueue
{
    protected InboundMessageQueue(IAgentDatabase database, IMessageFactory messageFactory, IMessageQueueLog queueLog) { }
    protected IMessageFactory MessageFactory { get; }
    public virtual void Enqueue(IBundledMessage message) => throw new NotSupportedException();
    public void Fail(IBundledMessage message, Exception error) => throw new NotSupportedException();
    public void Finish(IBundledMessage message) => throw new NotSupportedException();
    protected IBundledMessage GetNextEnqueuedMessage(Guid? agentId) => throw new NotSupportedException();
    public void Reconcile(Guid agentId, OutstandingMessages outstanding) => throw new NotSupportedException();
}
