using System;
using System.Diagnostics;
using System.Threading;
using QuabeNix.Diagnostics;

namespace QuabeNix.Agent;

/// <summary>
/// Persistent queue of the bundles to send, oldest first. A bundle handed out by
/// GetNextEnqueuedMessage counts as sent unless Fail puts it back, or Reconcile finds the server
/// still lists it as outstanding.
/// </summary>
public abstract class OutboundMessageQueue : IOutboundMessageQueue
{
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(10);

    private readonly MessageQueueFolder Queue;

    private int _sendFailures;

    protected OutboundMessageQueue(IAgentDatabase database, IMessageFactory messageFactory, IMessageQueueLog queueLog)
    {
        Queue = new MessageQueueFolder(database, "Outbound");
        MessageFactory = messageFactory;
        QueueLog = queueLog;
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => WaitUntilSent();
    }

    protected IMessageFactory MessageFactory { get; }

    protected IMessageQueueLog QueueLog { get; }

    public virtual void Enqueue(IBundledMessage message)
    {
        Queue.Add(message);
        QueueLog.Write(this, MessageQueueEventType.Enqueued, message);
    }

    /// <summary>
    /// Without an error: the send failed; the bundle stays queued for the next try, which
    /// waits (5 s, doubling up to a minute) so an unreachable server is not hammered.
    /// With an error: the bundle failed for good and leaves the queue.
    /// </summary>
    public void Fail(IBundledMessage message, Exception error = null)
    {
        QueueLog.Write(this, MessageQueueEventType.Failed, message);

        if (error != null)
        {
            Log.Current.Warning(error);
            Queue.Remove(message);
            return;
        }

        Queue.Release(message);
        var failures = Interlocked.Increment(ref _sendFailures);
        Thread.Sleep(TimeSpan.FromSeconds(Math.Min(MaximumRetryDelay.TotalSeconds, 5 * Math.Pow(2, Math.Min(failures, 8) - 1))));
    }

    /// <summary>The oldest bundle to send (for the agent, when given), or null; what the last call handed out counts as sent.</summary>
    protected IBundledMessage GetNextEnqueuedMessage(Guid? agentId)
    {
        foreach (var sent in Queue.InProgressMessages)
            Settle(sent);

        return Queue.Take(agentId);
    }

    /// <summary>The server answered: a sent bundle it still lists as outstanding is sent again, the others leave the queue.</summary>
    public void Reconcile(Guid agentId, OutstandingMessages outstanding)
    {
        Interlocked.Exchange(ref _sendFailures, 0);
        foreach (var sent in Queue.InProgressMessages)
        {
            if (outstanding != null && sent is BundledMessage bundle && bundle.AgentId == agentId && outstanding.Contains(bundle.MessageGuid))
                Queue.Release(sent);
            else
                Settle(sent);
        }
    }

    /// <summary>
    /// At process exit (the agent stopping), gives what is still queued, such as the stop event,
    /// up to ten seconds to go out; not when the server is unreachable (a send failed since the
    /// last success).
    /// </summary>
    private void WaitUntilSent()
    {
        var waited = Stopwatch.StartNew();
        while (Volatile.Read(ref _sendFailures) == 0 && Queue.HasMessages && waited.Elapsed < ExitWait)
            Thread.Sleep(100);
    }

    private void Settle(IBundledMessage sent)
    {
        Interlocked.Exchange(ref _sendFailures, 0);
        Queue.Remove(sent);
        QueueLog.Write(this, MessageQueueEventType.Finished, sent);
    }
}
