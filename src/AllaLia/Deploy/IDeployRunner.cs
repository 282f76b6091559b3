/*
 * Entry points for deployments: queue a request, or replay one left in the pending file.
 */
namespace QuabeNix.AllaLia.Deploy
{
    internal interface IDeployRunner
    {
        void EnqueuePendingDeployWithAgentRequest();

        void Start([NotNull] IBundledMessage message, [NotNull] DeployWithAgentRequest deploy);
    }
}
