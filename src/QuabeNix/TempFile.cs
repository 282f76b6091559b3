using System;

namespace QuabeNix;

/// <summary>A temp file name; Dispose deletes the file when asked to.</summary>
public sealed class TempFile : IDisposable
{
    private readonly bool DeleteOnDispose;

    internal TempFile(string fullName, bool deleteOnDispose)
    {
        FullName = fullName;
        DeleteOnDispose = deleteOnDispose;
    }

    public string FullName { get; }

    public void Dispose()
    {
        if (DeleteOnDispose)
        {
            FileSystem.TryDeleteFile(FullName);
        }
    }
}
