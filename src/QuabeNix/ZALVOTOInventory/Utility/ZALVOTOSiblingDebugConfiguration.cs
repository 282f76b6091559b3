using System.IO;

namespace QuabeNix.ZALVOTOInventory.Utility;

public sealed class ZALVOTOSiblingDebugConfiguration
{
    public ZALVOTOSiblingDebugConfiguration(ISiblingInfo sibling) { }
    public FileInfo ServiceExecutable { get; }
    public bool UseDebugBranch { get; }
}
