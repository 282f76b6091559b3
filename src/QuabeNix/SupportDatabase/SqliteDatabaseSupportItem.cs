using System.IO;
using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

/// <summary>Uploads one SQLite database file (SourceFile).</summary>
public abstract class SqliteDatabaseSupportItem : ISupportDatabaseItem
{
    protected SqliteDatabaseSupportItem() { }

    public virtual bool CanOpenInUI => false;

    public virtual bool CanUpload
    {
        get
        {
            SourceFile.Refresh();
            return SourceFile.Exists;
        }
    }

    public virtual string Caption => SourceFile.Name;

    protected abstract FileInfo SourceFile { get; }

    public virtual string ToolTip => Caption;

    public virtual void OpenInUI() => SourceFile.Directory.Assert().OpenFolderInExplorer();

    public virtual Task ExecuteAsync(ISupportDatabaseProcessor processor) => processor.AddFileAsync(SourceFile);
}
