using System;

namespace QuabeNix.AllaLia;

public sealed class AgentServiceUserException : Exception
{
    public AgentServiceUserException() { }
}
