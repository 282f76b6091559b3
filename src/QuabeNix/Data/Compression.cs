using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace QuabeNix.Data;

public static class Compression
{
    public static byte[] CompressToGzip(byte[] data)
    {
        using var output = new MemoryStream();
        // The gzip stream must be disposed before ToArray, so its final block and trailer are
        // written.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>Extracts every file of a cabinet with Windows' expand.exe.</summary>
    public static void DecompressAllFilesFromCab(string cab, string folder)
    {
        Directory.CreateDirectory(folder);
        // Paths are quoted so spaces survive; -F:* selects every file in the cabinet.
        using var process = Process.Start(new ProcessStartInfo("expand.exe", $"-F:* \"{cab}\" \"{folder}\"") { UseShellExecute = false, CreateNoWindow = true });
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new IOException($"expand.exe could not extract {cab} (exit code {process.ExitCode}).");
    }

    /// <summary>Decompresses a gzip file into another file, replacing it when overwrite is set, and deletes the source when deleteSource is set.</summary>
    public static void DecompressFileFromGzip(string source, string destination, bool overwrite, bool deleteSource)
    {
        // Without overwrite, CreateNew throws IOException when destination already exists.
        using (var input = new GZipStream(File.OpenRead(source), CompressionMode.Decompress))
        using (var output = new FileStream(destination, overwrite ? FileMode.Create : FileMode.CreateNew))
            input.CopyTo(output);
        // The source is deleted only after the copy finished and both files are closed.
        if (deleteSource)
            File.Delete(source);
    }

    public static void DecompressFileFromGzipBytes(byte[] data, string destination) =>
        File.WriteAllBytes(destination, DecompressFromGzip(data));

    public static byte[] DecompressFromGzip(byte[] data)
    {
        using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Checks the two gzip magic bytes; null or shorter input gives false.
    /// </summary>
    public static bool IsGzipBytes(byte[] data) => data is { Length: >= 2 } && data[0] == 0x1F && data[1] == 0x8B;
}
