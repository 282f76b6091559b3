using System;
using System.Runtime.InteropServices;

namespace QuabeNix.Win32;

/// <summary>The Windows API calls of the agent: Remote Desktop Services sessions (wtsapi32) and WOW64 (kernel32).</summary>
public static class Win32
{
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

    /// <summary>The sessions of this machine as a packed WTS_SESSION_INFO array; free it with WTSFreeMemory.</summary>
    public static bool WTSEnumerateSessions(out IntPtr sessionInfo, out uint count) =>
        WTSEnumerateSessionsW(WTS_CURRENT_SERVER_HANDLE, 0, 1, out sessionInfo, out count);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    public static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned);

    /// <summary>
    /// Turns off file system redirection for this thread. Only a 32-bit process on 64-bit Windows (WOW64) has
    /// redirection; anywhere else the call fails as Windows fails it, so it is not made.
    /// </summary>
    public static bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue) =>
        Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && NativeWow64DisableWow64FsRedirection(ref oldValue);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, uint reserved, uint version, out IntPtr sessionInfo, out uint count);

    [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
    private static extern bool NativeWow64DisableWow64FsRedirection(ref IntPtr oldValue);
}
