namespace QuabeNix.Agent;

public static class AgentFileWatchTrigger
{
    public static EventPublisher Triggered { get; }
}
