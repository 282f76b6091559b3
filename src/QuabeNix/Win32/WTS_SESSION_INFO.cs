using System;
using System.Runtime.InteropServices;

namespace QuabeNix.Win32;

/// <summary>WTS_SESSION_INFOW: one entry of the array WTSEnumerateSessionsW returns.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WTS_SESSION_INFO
{
    public uint SessionId;
    public IntPtr pWinStationName;
    public int State;
}
