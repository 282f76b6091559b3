using System.ServiceProcess;

namespace QuabeNix.AllaLia;

public sealed class SessionChangeDetails : IAgentMessage
{
    public SessionChangeDetails(SessionChangeReason reason, string userName) { }
}
