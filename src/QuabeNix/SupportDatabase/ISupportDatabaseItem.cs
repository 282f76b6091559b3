namespace QuabeNix.SupportDatabase;

public interface ISupportDatabaseItem
{
    bool CanUpload { get; }
    string Caption { get; }
}
