using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace QuabeNix.Win32;

/// <summary>The Windows API calls of the agent: Remote Desktop Services sessions (wtsapi32), WOW64 (kernel32) and Authenticode (wintrust).</summary>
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

    /// <summary>Turns file system redirection back on for this thread after Wow64DisableWow64FsRedirection.</summary>
    public static bool Wow64RevertWow64FsRedirection(IntPtr oldValue) =>
        Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && NativeWow64RevertWow64FsRedirection(oldValue);

    /// <summary>
    /// True when the file's Authenticode signature is valid (WinVerifyTrust) and its signer is the publisher
    /// that signed this program; false for an unsigned program or file.
    /// </summary>
    public static bool IsSignedByThisPublisher(string fileName)
    {
        var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = fileName };
        var data = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>()) };
        try
        {
            Marshal.StructureToPtr(fileInfo, data.pFile, false);
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                return false;
            return X509Certificate.CreateFromSignedFile(fileName).Subject == X509Certificate.CreateFromSignedFile((Assembly.GetEntryAssembly() ?? typeof(Win32).Assembly).Location).Subject;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(data.pFile);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection", SetLastError = true)]
    private static extern bool NativeWow64RevertWow64FsRedirection(IntPtr oldValue);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, uint reserved, uint version, out IntPtr sessionInfo, out uint count);

    [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
    private static extern bool NativeWow64DisableWow64FsRedirection(ref IntPtr oldValue);
}
