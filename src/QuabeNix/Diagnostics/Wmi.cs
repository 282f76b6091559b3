using System.Linq;
using System.Management;

namespace QuabeNix.Diagnostics;

/// <summary>WMI queries of the local machine (System.Management, namespace root\cimv2).</summary>
public static class Wmi
{
    /// <summary>The first object the WQL query returns; datetime properties come as CIM datetime strings.</summary>
    public static WmiRow QueryOne(string query)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        using var first = results.Cast<ManagementBaseObject>().First();
        return new WmiRow(first.Properties.Cast<PropertyData>().ToDictionary(property => property.Name, property => property.Value));
    }
}
