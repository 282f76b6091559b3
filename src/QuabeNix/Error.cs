using System;

namespace QuabeNix;

public sealed class Error
{
    public static Error Empty { get; }
    public bool IsEmpty { get; }
    public bool IsNotEmpty { get; }
    public string Message { get; }
    public static Error Create(Exception ex) => throw new NotSupportedException();
    public static Error Create(string encoded) => throw new NotSupportedException();
    public string EncodeAsString() => throw new NotSupportedException();
}
