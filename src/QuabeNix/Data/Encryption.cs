using System;

namespace QuabeNix.Data;

public static class Encryption
{
    public static byte[] ProtectForMachine(byte[] data, out byte[] entropy) => throw new NotSupportedException();
    public static byte[] ProtectForUser(byte[] data, ref byte[] entropy) => throw new NotSupportedException();
    public static byte[] UnprotectForMachine(byte[] data, byte[] entropy) => throw new NotSupportedException();
    public static byte[] UnprotectForUser(byte[] data, byte[] entropy) => throw new NotSupportedException();
}
