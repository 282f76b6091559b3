using System;

namespace QuabeNix.Data;

public static class Compression
{
    public static byte[] CompressToGzip(byte[] data) => throw new NotSupportedException();
    public static void DecompressAllFilesFromCab(string cab, string folder) => throw new NotSupportedException();
    public static void DecompressFileFromGzip(string source, string destination, bool a, bool b) => throw new NotSupportedException();
    public static void DecompressFileFromGzipBytes(byte[] data, string destination) => throw new NotSupportedException();
    public static byte[] DecompressFromGzip(byte[] data) => throw new NotSupportedException();
    public static bool IsGzipBytes(byte[] data) => throw new NotSupportedException();
}
