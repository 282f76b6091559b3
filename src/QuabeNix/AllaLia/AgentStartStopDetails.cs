using System;

namespace QuabeNix.AllaLia;

public sealed class AgentStartStopDetails : IAgentMessage
{
    public static AgentStartStopDetails CreateStartEvent() => throw new NotSupportedException();
    public static AgentStartStopDetails CreateStopEvent() => throw new NotSupportedException();
}
