using System;
using System.Net;

namespace QuabeNix.Runner;

public static class TargetNames
{
    public static IPHostEntry Lookup(string hostName) => throw new NotSupportedException();
}
