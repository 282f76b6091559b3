using System;

namespace QuabeNix.AllaLia;

/// <summary>Reports that the agent started or is stopping.</summary>
[Serializable]
public sealed class AgentStartStopDetails : IAgentMessage
{
    /// <summary>
    /// Private, so only the two factories create one, and IsStart always matches the event.
    /// EventTime is the UTC creation time.
    /// </summary>
    private AgentStartStopDetails(bool isStart)
    {
        IsStart = isStart;
        EventTime = DateTime.UtcNow;
    }

    public bool IsStart { get; }

    public DateTime EventTime { get; }

    public static AgentStartStopDetails CreateStartEvent() => new AgentStartStopDetails(true);

    public static AgentStartStopDetails CreateStopEvent() => new AgentStartStopDetails(false);
}
