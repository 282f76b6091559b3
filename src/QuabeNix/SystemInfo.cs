using System;

namespace QuabeNix;

public static class SystemInfo
{
    /// <summary>True on a 64-bit operating system, whatever the bitness of this process.</summary>
    public static bool Is64Bit => Environment.Is64BitOperatingSystem;
}
