using System.IO;

namespace QuabeNix.AllaLia.Protocol;

public interface IAgentProtocolInterface
{
    int Connect(int clientProtocolVersion);
    string ExecuteIntegration(string input);
    Stream GetInstaller();
    byte[] SendMessage(byte[] bytes);
    bool SendScanStep(ComputerScanId scanId, string step);
}
