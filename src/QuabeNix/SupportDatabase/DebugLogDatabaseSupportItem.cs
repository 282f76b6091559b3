using System.IO;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;

namespace QuabeNix.SupportDatabase;

/// <summary>The debug log database (DebugLog.db in the log folder), where a product keeps one.</summary>
public sealed class DebugLogDatabaseSupportItem : ISupportDatabaseItem
{
    private readonly FileInfo _file;

    public DebugLogDatabaseSupportItem()
    {
        var folder = Path.GetDirectoryName(InventoryProgramInfo.Root.Resolve<ILogManager>().ErrorInfoFileName);
        _file = new FileInfo(Path.Combine(folder, "DebugLog.db"));
    }

    public bool CanUpload
    {
        get
        {
            _file.Refresh();
            return _file.Exists;
        }
    }

    public string Caption => "Debug log database (" + _file.Name + ")";

    public Task ExecuteAsync(ISupportDatabaseProcessor processor) => processor.AddFileAsync(_file);
}
