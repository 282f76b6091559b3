using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace QuabeNix.Net;

/// <summary>Network helpers.</summary>
public static class Network
{
    /// <summary>"address:port" for a URI, IPv4 preferred, an IPv6 address in brackets.</summary>
    public static string GetIpAddressAndPort(string hostName, int port)
    {
        var addresses = Dns.GetHostAddresses(hostName);
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]:{port}" : $"{address}:{port}";
    }
}
