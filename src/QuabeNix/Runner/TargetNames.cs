using System.Net;
using System.Net.Sockets;

namespace QuabeNix.Runner;

/// <summary>DNS look-ups of target host names.</summary>
public static class TargetNames
{
    /// <summary>The host's addresses; a name that does not resolve (or none) gives an empty AddressList.</summary>
    public static IPHostEntry Lookup(string hostName)
    {
        try
        {
            if (!string.IsNullOrEmpty(hostName))
                return Dns.GetHostEntry(hostName);
        }
        catch (SocketException)
        {
        }

        return new IPHostEntry { HostName = hostName, AddressList = new IPAddress[0] };
    }
}
