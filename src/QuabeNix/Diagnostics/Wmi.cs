using System;

namespace QuabeNix.Diagnostics;

public static class Wmi
{
    public static WmiRow QueryOne(string query) => throw new NotSupportedException();
}
