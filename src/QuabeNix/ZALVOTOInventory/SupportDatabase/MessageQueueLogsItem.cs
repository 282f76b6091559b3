using QuabeNix.SupportDatabase;

namespace QuabeNix.ZALVOTOInventory.SupportDatabase;

public sealed class MessageQueueLogsItem : ISupportDatabaseItem
{
    public MessageQueueLogsItem() { }
    public bool CanUpload { get; }
    public string Caption { get; }
}
