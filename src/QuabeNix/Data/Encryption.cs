using System.Security.Cryptography;

namespace QuabeNix.Data;

/// <summary>DPAPI (ProtectedData) with random entropy, for the machine or the current user.</summary>
public static class Encryption
{
    public static byte[] ProtectForMachine(byte[] data, out byte[] entropy)
    {
        entropy = NewEntropy();
        return ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>Protects for the current user; creates the entropy when it is null.</summary>
    public static byte[] ProtectForUser(byte[] data, ref byte[] entropy)
    {
        entropy ??= NewEntropy();
        return ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
    }

    public static byte[] UnprotectForMachine(byte[] data, byte[] entropy) =>
        ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine);

    public static byte[] UnprotectForUser(byte[] data, byte[] entropy) =>
        ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);

    private static byte[] NewEntropy()
    {
        var entropy = new byte[16];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(entropy);
        return entropy;
    }
}
