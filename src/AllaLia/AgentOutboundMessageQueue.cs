/*
 * Sends this agent's queued messages to the server and passes the server's replies to the inbound
 * queue. Enqueue and the file-watch handler both store a bundle and start a delayed trigger that
 * runs ProcessQueue. Each pass takes the next stored message, or an empty one when none is stored,
 * and submits it through a new client. It then reconciles both queues against the reply's
 * outstanding messages and enqueues the reply inbound. The loop repeats while the sent message or
 * the reply carries data, and it stops when both are empty or when a send fails.
 */
using System;
using System.Runtime.Serialization;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia
{
    [UsedImplicitly]
    internal sealed class AgentOutboundMessageQueue : OutboundMessageQueue, IAgentOutboundMessageQueue
    {
        [NotNull]
        private readonly IAgentProgram AgentProgram;

        [NotNull]
        private readonly IClientFactory ClientFactory;

        [NotNull]
        private readonly DelayedTrigger ProcessQueueTrigger;

        public AgentOutboundMessageQueue([NotNull] IAgentProgram agentProgram, [NotNull] IClientFactory clientFactory,
            [NotNull] IMessageFactory messageFactory, [NotNull] IAgentDataManager database, [NotNull] IMessageQueueLog messageQueueLog)
            : base(agentProgram.Database, messageFactory, messageQueueLog)
        {
            AgentProgram = agentProgram;
            ClientFactory = clientFactory;
            // Built with the constructor rather than StartNew, so queue processing first runs when
            // Enqueue or the file-watch handler calls Start.
            ProcessQueueTrigger = new DelayedTrigger(ProcessQueue);

            // When the file-watch trigger publishes, an empty message is sent, so the server's
            // reply is fetched without waiting for real outbound data.
            AgentFileWatchTrigger.Triggered.Published += SendMessagesImmediately;
        }

        [NotNull]
        private IAgentInboundMessageQueue InboundMessageQueue => AgentProgram.InboundMessageQueue;

        public void Enqueue(IAgentMessage message)
        {
            base.Enqueue(MessageFactory.CreateBundledMessage(message, AgentProgram.AgentId, AgentProgram.Server.PublicKey));
            ProcessQueueTrigger.Start();
        }

        private void ProcessQueue()
        {
            while (true)
            {
                try
                {
                    // When nothing is stored, an empty message is still submitted, which lets the
                    // server reply with pending inbound data.
                    var outboundMessage = GetNextEnqueuedMessage(null) ?? MessageFactory.CreateEmptyMessage(AgentProgram.AgentId, AgentProgram.Server.PublicKey);

                    IBundledMessage inboundMessage;

                    using (var client = ClientFactory.CreateClient())
                    {
                        QueueLog.Write(this, MessageQueueEventType.Sending, outboundMessage);

                        try
                        {
                            // A send failure is logged at debug level, the message is failed and
                            // the loop is left, so sending resumes only when the trigger is
                            // started again.
                            inboundMessage = client.Submit(outboundMessage);
                        }
                        catch (Exception ex)
                        {
                            Log.Current.Debug(ex);
                            Fail(outboundMessage);
                            break;
                        }
                    }

                    if (inboundMessage != null)
                    {
                        try
                        {
                            // Both queues are reconciled against the reply's outstanding messages
                            // before the reply itself is enqueued inbound.
                            Reconcile(AgentProgram.AgentId, inboundMessage.OutstandingMessages);
                            InboundMessageQueue.Reconcile(AgentProgram.AgentId, inboundMessage.OutstandingMessages);
                            InboundMessageQueue.Enqueue(inboundMessage);
                        }
                        catch (Exception ex)
                        {
                            // Get the SerializationException out of all the wrapper exceptions.
                            var serializationException = ex.StripWrapperExceptions() as SerializationException;

                            // A SerializationException, even one inside wrapper exceptions, is
                            // dropped silently and anything else is logged as a warning. In both
                            // cases the loop goes on.
                            if (serializationException == null)
                            {
                                Log.Current.Warning(ex);
                            }
                        }
                    }

                    // Example: the pass sent data and got an empty reply, so it loops again to
                    // send the next item or to poll. The loop breaks only when both sides are
                    // empty.
                    if (outboundMessage.Data.IsEmpty())
                    {
                        if (inboundMessage == null || inboundMessage.Data.IsEmpty())
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop continues with another pass.
                    Log.Current.WarningOrDebug(AppInfo.IsQAMode, ex);
                }
            }
        }

        private void SendMessagesImmediately()
        {
            // The empty message goes through the base Enqueue, so it is stored like any other
            // outbound bundle before the trigger starts.
            base.Enqueue(MessageFactory.CreateEmptyMessage(AgentProgram.AgentId, AgentProgram.Server.PublicKey));
            ProcessQueueTrigger.Start();
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            return "AgentOutbound";
        }
    }
}
