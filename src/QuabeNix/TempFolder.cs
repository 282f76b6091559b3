using System;

namespace QuabeNix;

public sealed class TempFolder
{
    public string Name { get; }
    public static TempFolderRoot User { get; }
    public TempFile GetTempFileName(bool deleteOnDispose) => throw new NotSupportedException();
    public TempFile GetTempFileName(string extension, bool deleteOnDispose) => throw new NotSupportedException();
}
