namespace QuabeNix.Agent;

/// <summary>Kind of a message queue log entry.</summary>
public enum MessageQueueEventType
{
    Enqueued,
    Sending,
    Finished,
    Failed,
    Dropped,
}
