/*
 * Creates agent clients (default, external and internal) and exposes the shared client status;
 * DeployRunner uses the internal client and the status file path.
 */
using QuabeNix.ZALVOTOInventory.Integration;

namespace QuabeNix.AllaLia
{
    internal interface IClientFactory
    {
        [NotNull]
        IClientStatus Status { get; }

        [NotNull]
        IAgentClient CreateClient();

        [NotNull]
        IAgentClient CreateExternalClient();

        [NotNull]
        IInternalClient CreateInternalClient();
    }
}
