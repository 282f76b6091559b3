using System;

namespace QuabeNix.AllaLia;

public sealed class AgentInstallException : Exception
{
    public AgentInstallException(string message) { }
    public AgentInstallException(string message, Exception inner) { }
}
