namespace QuabeNix.SupportDatabase;

public sealed class InstallerLogSupportItem : ISupportDatabaseItem
{
    public InstallerLogSupportItem() { }
    public bool CanUpload { get; }
    public string Caption { get; }
}
