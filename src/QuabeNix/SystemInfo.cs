namespace QuabeNix;

public static class SystemInfo
{
    public static bool Is64Bit { get; }
}
