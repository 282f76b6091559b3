using System;
using System.Collections.Generic;
using QuabeNix.Diagnostics;

namespace QuabeNix.Agent;

/// <summary>
/// Persistent queue of the bundles received from the server, processed oldest first. A bundle
/// handed out by GetNextEnqueuedMessage stays queued until Finish or Fail; after a restart it is
/// handed out again.
/// </summary>
public abstract class InboundMessageQueue : IInboundMessageQueue
{
    private readonly MessageQueueFolder Queue;

    private readonly IMessageQueueLog QueueLog;

    protected InboundMessageQueue(IAgentDatabase database, IMessageFactory messageFactory, IMessageQueueLog queueLog)
    {
        Queue = new MessageQueueFolder(database, "Inbound");
        MessageFactory = messageFactory;
        QueueLog = queueLog;
    }

    protected IMessageFactory MessageFactory { get; }

    /// <summary>Stores the bundle; a bundle without a message (the answer to a poll) has nothing to process.</summary>
    public virtual void Enqueue(IBundledMessage message)
    {
        if (message.Data.IsEmpty())
            return;

        Queue.Add(message);
        QueueLog.Write(this, MessageQueueEventType.Enqueued, message);
    }

    public void Fail(IBundledMessage message, Exception error)
    {
        Log.Current.Warning(error);
        Queue.Remove(message);
        QueueLog.Write(this, MessageQueueEventType.Failed, message);
    }

    public void Finish(IBundledMessage message)
    {
        Queue.Remove(message);
        QueueLog.Write(this, MessageQueueEventType.Finished, message);
    }

    /// <summary>
    /// The oldest waiting bundle for the agent, or null. Bundles for another agent id are left
    /// from before the agent was configured anew; they are dropped.
    /// </summary>
    protected IBundledMessage GetNextEnqueuedMessage(Guid? agentId)
    {
        if (agentId != null)
            Drop(Queue.RemovePending(m => m.AgentId != agentId));

        return Queue.Take(agentId);
    }

    /// <summary>
    /// Drops the waiting bundles of the agent that the server sent with an outstanding list and
    /// no longer lists: the server withdrew them.
    /// </summary>
    public void Reconcile(Guid agentId, OutstandingMessages outstanding)
    {
        if (outstanding == null)
            return;

        Drop(Queue.RemovePending(m => m.AgentId == agentId && m.OutstandingMessages != null && !outstanding.Contains(m.MessageGuid)));
    }

    private void Drop(IEnumerable<IBundledMessage> messages)
    {
        foreach (var message in messages)
            QueueLog.Write(this, MessageQueueEventType.Dropped, message);
    }
}
