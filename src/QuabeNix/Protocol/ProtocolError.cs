using System;

namespace QuabeNix.Protocol;

public sealed class ProtocolError
{
    public ProtocolError(Exception error) { }
    public void Throw() => throw new NotSupportedException();
}
