using System;

namespace QuabeNix.Diagnostics;

public static class InstallerUtility
{
    public static void CleanupDownloadsFolder() => throw new NotSupportedException();
}
