using System;

namespace QuabeNix.Diagnostics;

/// <summary>The framework's ILogManager, registered by the product assemblies.</summary>
internal sealed class LogManager : ILogManager
{
    public string ErrorInfoFileName => throw new NotSupportedException();
}
