namespace QuabeNix.SupportDatabase;

public sealed class ApplicationEventLogSupportItem : ISupportDatabaseItem
{
    public ApplicationEventLogSupportItem() { }
    public bool CanUpload { get; }
    public string Caption { get; }
}
