using System;
using System.Threading;

namespace QuabeNix.Consoles;

public static class ConsoleSpinner
{
    public static IDisposable Start(CancellationToken token) => throw new NotSupportedException();
}
