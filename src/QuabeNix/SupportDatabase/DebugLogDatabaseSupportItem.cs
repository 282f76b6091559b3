namespace QuabeNix.SupportDatabase;

public sealed class DebugLogDatabaseSupportItem : ISupportDatabaseItem
{
    public DebugLogDatabaseSupportItem() { }
    public bool CanUpload { get; }
    public string Caption { get; }
}
