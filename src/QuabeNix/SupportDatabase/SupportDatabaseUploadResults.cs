namespace QuabeNix.SupportDatabase;

public sealed class SupportDatabaseUploadResults
{
    public Error Error { get; }
    public bool IsCanceled { get; }
    public bool Success { get; }
    public string TicketLink { get; }
    public string ZipFileName { get; }
}
