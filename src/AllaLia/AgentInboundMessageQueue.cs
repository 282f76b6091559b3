/*
 * Receives bundled messages for this agent, stores them through the base queue and handles them on
 * a delayed trigger. Both Enqueue overloads store a bundle and then start the trigger, which runs
 * ProcessMessages. ProcessMessages drains the stored messages for this agent's ID one at a time,
 * decodes each with the server public key and sends it by type to the scanner, the deploy runner
 * or the installer. Scan, uninstall and abort messages are marked finished here, a deploy message
 * is handed to the deploy runner together with its queued message, and any exception marks the
 * message failed.
 */
using System;
using QuabeNix.Agent;
using QuabeNix.AllaLia.Deploy;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia
{
    [UsedImplicitly]
    internal sealed class AgentInboundMessageQueue : InboundMessageQueue, IAgentInboundMessageQueue
    {
        [NotNull]
        private readonly IAgentProgram AgentProgram;

        [NotNull]
        private readonly IClientFactory ClientFactory;

        /// <summary>
        /// Read only through the DeployRunner property, so the wrapped runner's Value is asked for
        /// only when a deploy request is handled.
        /// </summary>
        private readonly OnDemand<IDeployRunner> _deployRunner;

        [NotNull]
        private readonly IAgentInstaller Installer;

        private readonly OnDemand<IAgentScanner> _scanner;

        [NotNull]
        private readonly DelayedTrigger ProcessMessagesTrigger;

        public AgentInboundMessageQueue([NotNull] IAgentProgram agentProgram, [NotNull] IAgentInstaller installer,
            [NotNull] IClientFactory clientFactory, [NotNull] IMessageFactory messageFactory, [NotNull] OnDemand<IAgentScanner> scanner,
            [NotNull] OnDemand<IDeployRunner> deployRunner, [NotNull] IMessageQueueLog messageQueueLog)
            : base(agentProgram.Database, messageFactory, messageQueueLog)
        {
            AgentProgram = agentProgram;
            _deployRunner = deployRunner;
            Installer = installer;
            ClientFactory = clientFactory;
            _scanner = scanner;

            // The trigger wraps ProcessMessages, and each Enqueue calls Start on it so that the
            // drain loop runs after a message has been stored.
            ProcessMessagesTrigger = DelayedTrigger.StartNew(ProcessMessages);
        }

        [NotNull]
        private IDeployRunner DeployRunner => _deployRunner.Value;

        [NotNull]
        private IAgentScanner Scanner => _scanner.Value;

        /// <summary>
        /// Enqueues the specified message onto the queue.
        /// </summary>
        public override void Enqueue(IBundledMessage message)
        {
            base.Enqueue(message);
            ProcessMessagesTrigger.Start();
        }

        /// <param name="message">When <c>null</c>, nothing happens.</param>
        public void Enqueue(IAgentMessage message)
        {
            // A null message returns early, so nothing is stored and the trigger is not started.
            if (message.IsNull())
            {
                return;
            }

            // The agent message is bundled with this agent's ID and the server public key before
            // it is stored.
            base.Enqueue(MessageFactory.CreateBundledMessage(message, AgentProgram.AgentId, AgentProgram.Server.PublicKey));
            ProcessMessagesTrigger.Start();
        }

        private void ProcessMessages()
        {
            while (true)
            {
                // Each pass handles one message, and the loop ends when no stored message is left
                // for this agent's ID.
                var messageToDequeue = GetNextEnqueuedMessage(AgentProgram.AgentId);

                if (messageToDequeue == null)
                {
                    break;
                }

                try
                {
                    // Decoding uses the server public key, and a decoding exception goes to the
                    // catch below, which fails the message.
                    var agentMessage = MessageFactory.CreateAgentMessage(messageToDequeue, AgentProgram.Server.PublicKey);

                    switch (agentMessage)
                    {
                        case AgentScanRequest request:
                            // A client is created for each scan and disposed after it. Because
                            // Finish is in a finally block, a throwing RunScan still marks the
                            // message finished, and the exception then reaches the outer catch,
                            // which also calls Fail for the same message.
                            using (var client = ClientFactory.CreateClient())
                            {
                                try
                                {
                                    Scanner.RunScan(request, client);
                                }
                                finally
                                {
                                    Finish(messageToDequeue);
                                }
                                break;
                            }

                        case DeployWithAgentRequest deployRequest:
                            // Empty data throws inside the try, so the message is failed and the
                            // runner is never started.
                            if (deployRequest.Data.IsEmpty())
                            {
                                throw new MemberOutOfRangeException(deployRequest, nameof(DeployWithAgentRequest.Data), $"{deployRequest.GetType().Name}.Data cannot be null or empty");
                            }

                            // Finish is not called here; the queued message is passed to the
                            // runner along with the request.
                            DeployRunner.Start(messageToDequeue, deployRequest);
                            break;

                        case AgentUninstallRequest uninstallRequest:
                            // The message is marked finished before the uninstall starts, and the
                            // uninstall task is not awaited, so its failures never reach the catch
                            // below.
                            Finish(messageToDequeue);

                            Installer.UninstallAsync(uninstallRequest).FireAndForget();
                            break;

                        case AgentUninstallAbort _:
                            Finish(messageToDequeue);
                            break;

                        default:
                            // A null decoded message falls through without Finish or Fail, while a
                            // non-null message of an unhandled type throws and is failed.
                            if (agentMessage != null)
                            {
                                throw new NotSupportedException($"Unsupported message type {agentMessage.GetType()}");
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // After Fail the loop continues with the next stored message.
                    Fail(messageToDequeue, ex);
                }
            }
        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            return "AgentInbound";
        }
    }
}
