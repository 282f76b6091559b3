using System;
using System.ServiceProcess;

namespace QuabeNix.AllaLia;

/// <summary>Reports a user logon or logoff.</summary>
[Serializable]
public sealed class SessionChangeDetails : IAgentMessage
{
    /// <summary>
    /// EventTime is when this object is built (UTC), not when the session changed.
    /// </summary>
    public SessionChangeDetails(SessionChangeReason reason, string userName)
    {
        Reason = reason;
        UserName = userName;
        EventTime = DateTime.UtcNow;
    }

    public SessionChangeReason Reason { get; }

    public string UserName { get; }

    public DateTime EventTime { get; }
}
