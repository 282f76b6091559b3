using System;

namespace QuabeNix.Agent;

public sealed class EventPublisher
{
    public event Action Published;
}
