using System;

namespace QuabeNix.Threading;

public sealed class OneTimeSwitch
{
    public OneTimeSwitch() { }
    public bool TrySwitch() => throw new NotSupportedException();
}
