using System;

namespace QuabeNix.AllaLia;

/// <summary>The agent service was started under an account other than LocalSystem.</summary>
public sealed class AgentServiceUserException : Exception
{
    public AgentServiceUserException()
        : base("The agent service must run as LocalSystem (S-1-5-18).")
    {
    }
}
