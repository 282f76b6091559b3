using System.IO;

namespace QuabeNix.Diagnostics;

/// <summary>The framework's ILogManager, registered by the product assemblies.</summary>
internal sealed class LogManager : ILogManager
{
    /// <summary>The "last startup error" file in the Logs folder (the folder exists once this is read).</summary>
    public string ErrorInfoFileName => Path.Combine(Log.Folder, "ErrorInfo.txt");
}
