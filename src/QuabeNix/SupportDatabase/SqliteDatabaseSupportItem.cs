using System;
using System.IO;

namespace QuabeNix.SupportDatabase;

public abstract class SqliteDatabaseSupportItem : ISupportDatabaseItem
{
    protected SqliteDatabaseSupportItem() { }
    public virtual bool CanOpenInUI { get; }
    public virtual bool CanUpload { get; }
    public virtual string Caption { get; }
    protected abstract FileInfo SourceFile { get; }
    public virtual string ToolTip { get; }
    public virtual void OpenInUI() => throw new NotSupportedException();
}
