using System;

namespace QuabeNix.Protocol;

public class AgentNotInstalledException : Exception
{
    public Guid UninstallId { get; }
}
