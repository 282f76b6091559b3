using System;

namespace QuabeNix.AllaLia;

/// <summary>An agent install, upgrade or uninstall that could not go ahead or failed.</summary>
public sealed class AgentInstallException : Exception
{
    public AgentInstallException(string message)
        : base(message)
    {
    }

    public AgentInstallException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
