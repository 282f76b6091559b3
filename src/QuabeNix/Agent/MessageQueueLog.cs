using System;

namespace QuabeNix.Agent;

/// <summary>The framework's IMessageQueueLog, registered by the product assemblies.</summary>
internal sealed class MessageQueueLog : IMessageQueueLog
{
    public void Write(object queue, MessageQueueEventType eventType, IBundledMessage message) => throw new NotSupportedException();
}
