using System;

namespace QuabeNix.Win32;

public struct WTS_SESSION_INFO
{
    public uint SessionId => throw new NotSupportedException();
}
