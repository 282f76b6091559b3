using System;
using System.Globalization;

namespace QuabeNix;

/// <summary>The server-side id of a computer.</summary>
[Serializable]
public class ComputerId
{
    public ComputerId(long value)
    {
        Value = value;
    }

    public long Value { get; }

    /// <summary>
    /// Invariant culture keeps the text a plain digit string on every machine.
    /// </summary>
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
