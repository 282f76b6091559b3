using System;
using System.Runtime.Serialization;

namespace QuabeNix.Protocol;

/// <summary>The server's answer that this agent is not (or no longer) registered; UninstallId is the agent to uninstall.</summary>
[Serializable]
public class AgentNotInstalledException : Exception
{
    public AgentNotInstalledException(Guid uninstallId)
        : base($"The agent {uninstallId} is not installed on the server.")
    {
        UninstallId = uninstallId;
    }

    protected AgentNotInstalledException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        UninstallId = (Guid)info.GetValue(nameof(UninstallId), typeof(Guid));
    }

    public Guid UninstallId { get; }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(UninstallId), UninstallId);
    }
}
