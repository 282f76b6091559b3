namespace QuabeNix.Agent;

public enum MessageQueueEventType
{
    Sending,
}
