using System.IO;
using System.ServiceModel;
using QuabeNix.Protocol;

namespace QuabeNix.AllaLia.Protocol;

/// <summary>The net.tcp contract of the internal server's endpoint "/IAgentProtocolInterface"; headers travel in the protocol namespace.</summary>
[ServiceContract(Namespace = ProtocolDefaults.HeaderNamespace)]
public interface IAgentProtocolInterface
{
    [OperationContract]
    int Connect(int clientProtocolVersion);

    [OperationContract]
    string ExecuteIntegration(string input);

    [OperationContract]
    Stream GetInstaller();

    [OperationContract]
    byte[] SendMessage(byte[] bytes);

    [OperationContract]
    bool SendScanStep(ComputerScanId scanId, string step);
}
