using System.IO;
using System.Reflection;

namespace QuabeNix;

/// <summary>The application's and this process's temp folders under a temp root.</summary>
public sealed class TempFolderRoot
{
    internal TempFolderRoot(string root)
    {
        var app = Path.Combine(root, "QuabeNix", Assembly.GetEntryAssembly()?.GetName().Name ?? "App");
        App = new TempFolder(app);
        Process = new TempFolder(Path.Combine(app, System.Diagnostics.Process.GetCurrentProcess().Id.ToString()));
    }

    public TempFolder App { get; }

    public TempFolder Process { get; }
}
