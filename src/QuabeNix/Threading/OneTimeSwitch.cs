using System.Threading;

namespace QuabeNix.Threading;

/// <summary>A thread-safe one-shot flag.</summary>
public sealed class OneTimeSwitch
{
    private int _switched;

    /// <summary>True for the first caller only.</summary>
    public bool TrySwitch() => Interlocked.Exchange(ref _switched, 1) == 0;
}
