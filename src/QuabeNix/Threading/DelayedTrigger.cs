using System;

namespace QuabeNix.Threading;

public sealed class DelayedTrigger
{
    public DelayedTrigger(Action action) { }
    public DelayedTrigger(Action action, TimeSpan delay) { }
    public void Start() => throw new NotSupportedException();
    public static DelayedTrigger StartNew(Action action) => throw new NotSupportedException();
}
