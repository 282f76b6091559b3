using System;

namespace QuabeNix.Agent;

/// <summary>Publishes a parameterless event.</summary>
public sealed class EventPublisher
{
    public event Action Published;

    public void Publish() => Published?.Invoke();
}
