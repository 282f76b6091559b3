/*
 * Runs a cancellable heartbeat scan that returns its response, or a requested scan reported
 * through a client.
 */
using System.Threading;

namespace QuabeNix.AllaLia
{
    internal interface IAgentScanner
    {
        AgentScanResponse RunHeartbeatScan(CancellationToken cancellationToken);

        void RunScan([NotNull] AgentScanRequest request, [NotNull] IAgentClient client);
    }
}
