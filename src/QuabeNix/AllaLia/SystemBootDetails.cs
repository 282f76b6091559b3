using System;

namespace QuabeNix.AllaLia;

public sealed class SystemBootDetails : IAgentMessage
{
    public SystemBootDetails(bool isShutdown, DateTime? eventTime = null) { }
}
