using System;

namespace QuabeNix.Win32;

public static class Win32
{
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
    public static bool WTSEnumerateSessions(out IntPtr sessionInfo, out uint count) => throw new NotSupportedException();
    public static void WTSFreeMemory(IntPtr memory) => throw new NotSupportedException();
    public static bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned) => throw new NotSupportedException();
    public static bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue) => throw new NotSupportedException();
}
