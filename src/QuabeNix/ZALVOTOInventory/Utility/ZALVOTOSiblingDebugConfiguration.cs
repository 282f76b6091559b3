using System.IO;
using Microsoft.Win32;

namespace QuabeNix.ZALVOTOInventory.Utility;

/// <summary>
/// Developer setting: run the deploy runner from the sibling project's debug build. The folder of that
/// build is the string value SiblingDebugFolder under HKEY_CURRENT_USER\Software\QuabeNix\Debug.
/// </summary>
public sealed class ZALVOTOSiblingDebugConfiguration
{
    public ZALVOTOSiblingDebugConfiguration(ISiblingInfo sibling)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\QuabeNix\Debug");
        var folder = key?.GetValue("SiblingDebugFolder") as string;
        UseDebugBranch = folder.IsNotEmpty();
        if (UseDebugBranch)
            ServiceExecutable = new FileInfo(Path.Combine(folder, sibling.ServiceExecutableFileName));
    }

    public FileInfo ServiceExecutable { get; }

    public bool UseDebugBranch { get; }
}
