using System;
using System.IO;
using System.Reflection;

namespace QuabeNix;

/// <summary>What the entry assembly's attributes say of the product.</summary>
public sealed class ApplicationEntryInfo
{
    public ApplicationEntryInfo(Assembly assembly)
    {
        Assembly = assembly;
        AssemblyFileName = assembly.Location;
        AssemblyDirectory = Path.GetDirectoryName(AssemblyFileName);
        CompanyName = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        ProductName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        // Both AssemblyCompany and AssemblyProduct are required: Path.Combine throws on null.
        ProductCommonAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName, ProductName);
        // Only the path texts are built; the registry is not read. Wow6432Node is the 32-bit view
        // on 64-bit Windows.
        ProductRegistryPathLocalMachine = $@"HKEY_LOCAL_MACHINE\SOFTWARE\{CompanyName}\{ProductName}";
        ProductRegistryPathWow6432LocalMachine = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\{CompanyName}\{ProductName}";
        // The assembly version, not the file version.
        Version = assembly.GetName().Version;
    }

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
