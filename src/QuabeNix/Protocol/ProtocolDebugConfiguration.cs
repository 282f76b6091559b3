using Microsoft.Win32;

namespace QuabeNix.Protocol;

/// <summary>
/// Developer switches of the protocol, read from HKEY_CURRENT_USER\Software\QuabeNix\Debug\Protocol:
/// UseServerAppDomain = 1 when the server runs on this machine under the debugger.
/// </summary>
public sealed class ProtocolDebugConfiguration
{
    public ProtocolDebugConfiguration()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\QuabeNix\Debug\Protocol");
        UseServerAppDomain = key?.GetValue("UseServerAppDomain")?.ToString() == "1";
    }

    public bool UseServerAppDomain { get; }
}
