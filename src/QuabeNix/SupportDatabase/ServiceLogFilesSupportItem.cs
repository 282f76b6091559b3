namespace QuabeNix.SupportDatabase;

public sealed class ServiceLogFilesSupportItem : ISupportDatabaseItem
{
    public ServiceLogFilesSupportItem() { }
    public bool CanUpload { get; }
    public string Caption { get; }
}
