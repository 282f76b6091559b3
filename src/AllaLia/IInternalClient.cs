/*
 * WCF-based agent client with a connection state and connect call, a JSON integration call
 * returning JSON, and scan step reporting.
 */
using System.ServiceModel;
using QuabeNix.ZALVOTOInventory.Integration;

namespace QuabeNix.AllaLia
{
    internal interface IInternalClient : IAgentClient
    {
        CommunicationState State { get; }

        void Connect();

        [NotNull]
        string ExecuteIntegration([NotNull] string json);

        bool SendScanStep([NotNull] ComputerScanId scanId, [NotNull] string step);
    }
}
