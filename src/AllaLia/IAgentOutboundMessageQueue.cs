/*
 * Outbound queue for agent messages; DeployRunner sends its responses and heartbeats through it.
 */
namespace QuabeNix.AllaLia
{
    internal interface IAgentOutboundMessageQueue : IOutboundMessageQueue
    {
        void Enqueue([NotNull] IAgentMessage message);
    }
}
