namespace QuabeNix.Agent;

public interface IMessageQueueLog
{
    void Write(object queue, MessageQueueEventType eventType, IBundledMessage message);
}
