using System;

namespace QuabeNix.Net;

public static class Network
{
    public static string GetIpAddressAndPort(string hostName, int port) => throw new NotSupportedException();
}
