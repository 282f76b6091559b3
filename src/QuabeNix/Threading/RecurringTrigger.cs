using System;

namespace QuabeNix.Threading;

public sealed class RecurringTrigger
{
    public RecurringTrigger(Action action, TimeSpan interval) { }
    public void Start() => throw new NotSupportedException();
    public void Stop() => throw new NotSupportedException();
}
