namespace QuabeNix.Agent;

/// <summary>Records the traffic of the message queues.</summary>
public interface IMessageQueueLog
{
    void Write(object queue, MessageQueueEventType eventType, IBundledMessage message);
}
