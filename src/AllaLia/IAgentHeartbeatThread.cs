/*
 * Exposes one call that runs the heartbeat at once.
 */
namespace QuabeNix.AllaLia
{
    internal interface IAgentHeartbeatThread
    {
        void RunImmediately();
    }
}
