using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

/// <summary>The installer's msiexec logs in the user's temp folder (%temp%\AllaLiaInstall*.log for AllaLia.exe).</summary>
public sealed class InstallerLogSupportItem : ISupportDatabaseItem
{
    private readonly string _pattern = Path.GetFileNameWithoutExtension(AppInfo.Entry.AssemblyFileName) + "Install*.log";

    private FileInfo[] Files => new DirectoryInfo(Path.GetTempPath()).GetFiles(_pattern);

    public bool CanUpload => Files.Any();

    public string Caption => "Installer logs (%temp%\\" + _pattern + ")";

    public Task ExecuteAsync(ISupportDatabaseProcessor processor) =>
        Task.WhenAll(Files.Select(processor.AddFileAsync));
}
