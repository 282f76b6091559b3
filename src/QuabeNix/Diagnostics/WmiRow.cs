using System;

namespace QuabeNix.Diagnostics;

public sealed class WmiRow
{
    public object this[string name] { get { throw new NotSupportedException(); } }
}
