using System;

namespace QuabeNix.Integration;

public sealed class TransferFormat
{
    public static TransferFormat Json { get; }
    public Transfer ParseOrDefault(string text) => throw new NotSupportedException();
}
