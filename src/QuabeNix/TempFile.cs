using System;

namespace QuabeNix;

public sealed class TempFile : IDisposable
{
    public string FullName { get; }
    public void Dispose() => throw new NotSupportedException();
}
