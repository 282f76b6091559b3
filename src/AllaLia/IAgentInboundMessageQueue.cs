/*
 * Inbound queue that also accepts agent messages; DeployRunner re-enqueues pending requests here.
 */
namespace QuabeNix.AllaLia
{
    internal interface IAgentInboundMessageQueue : IInboundMessageQueue
    {
        void Enqueue([NotNull] IAgentMessage message);
    }
}
