using System;
using System.Reflection;

namespace QuabeNix;

public sealed class ApplicationEntryInfo
{
    public Assembly Assembly { get; }
    public string AssemblyDirectory { get; }
    public string AssemblyFileName { get; }
    public string CompanyName { get; }
    public string ProductCommonAppDataFolder { get; }
    public string ProductName { get; }
    public string ProductRegistryPathLocalMachine { get; }
    public string ProductRegistryPathWow6432LocalMachine { get; }
    public Version Version { get; }
}
