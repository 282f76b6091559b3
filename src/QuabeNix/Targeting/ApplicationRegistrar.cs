using System;

namespace QuabeNix.Targeting;

public static class ApplicationRegistrar
{
    public static IProgramInfo RegisterEntryAssembly<T>() where T : IAssemblyRegistrar, new() => throw new NotSupportedException();
}
