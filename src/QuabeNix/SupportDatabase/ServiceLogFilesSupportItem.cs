using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.SupportDatabase;

/// <summary>The service's log files: every file in the log folder (the folder of the log manager's error-info file).</summary>
public sealed class ServiceLogFilesSupportItem : ISupportDatabaseItem
{
    private readonly DirectoryInfo _folder;

    public ServiceLogFilesSupportItem()
    {
        _folder = new FileInfo(InventoryProgramInfo.Root.Resolve<ILogManager>().ErrorInfoFileName).Directory;
    }

    public bool CanUpload
    {
        get
        {
            _folder.Refresh();
            return _folder.Exists && _folder.GetFiles().Any();
        }
    }

    public string Caption => "Service log files (" + _folder.Name + ")";

    public Task ExecuteAsync(ISupportDatabaseProcessor processor) =>
        Task.WhenAll(_folder.GetFiles().Select(processor.AddFileAsync));
}
