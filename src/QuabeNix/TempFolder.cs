using System;
using System.IO;

namespace QuabeNix;

/// <summary>A managed temporary folder; <see cref="User"/> holds the ones under the user's temp folder.</summary>
public sealed class TempFolder
{
    private readonly string Path;

    internal TempFolder(string path)
    {
        Path = path;
    }

    /// <summary>The full path; the folder exists once this is read.</summary>
    public string Name
    {
        get
        {
            Directory.CreateDirectory(Path);
            return Path;
        }
    }

    public static TempFolderRoot User { get; } = new TempFolderRoot(System.IO.Path.GetTempPath());

    public TempFile GetTempFileName(bool deleteOnDispose) => GetTempFileName("", deleteOnDispose);

    /// <summary>A unique file name with the extension (".db") in this folder; the file itself is not created.</summary>
    public TempFile GetTempFileName(string extension, bool deleteOnDispose) =>
        new(System.IO.Path.Combine(Name, Guid.NewGuid().ToString("N") + extension), deleteOnDispose);
}
