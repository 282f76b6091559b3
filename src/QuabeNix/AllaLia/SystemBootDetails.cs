using System;

namespace QuabeNix.AllaLia;

/// <summary>Reports a machine boot (with its boot time) or a shutdown.</summary>
[Serializable]
public sealed class SystemBootDetails : IAgentMessage
{
    public SystemBootDetails(bool isShutdown, DateTime? eventTime = null)
    {
        IsShutdown = isShutdown;
        EventTime = eventTime ?? DateTime.UtcNow;
    }

    public bool IsShutdown { get; }

    public DateTime EventTime { get; }
}
