namespace QuabeNix.SupportDatabase;

/// <summary>Outcome of an upload.</summary>
public sealed class SupportDatabaseUploadResults
{
    private SupportDatabaseUploadResults(bool success, string ticketLink, Error error, string zipFileName)
    {
        Success = success;
        TicketLink = ticketLink;
        Error = error;
        ZipFileName = zipFileName;
    }

    public Error Error { get; }

    /// <summary>Nothing cancels an upload yet, so this stays false.</summary>
    public bool IsCanceled { get; }

    public bool Success { get; }

    /// <summary>The support site's link for the upload; empty when it failed.</summary>
    public string TicketLink { get; }

    /// <summary>The zip that was built but not uploaded, to be sent by hand; empty otherwise.</summary>
    public string ZipFileName { get; }

    internal static SupportDatabaseUploadResults Succeeded(string ticketLink) =>
        new(true, ticketLink, Error.Empty, "");

    internal static SupportDatabaseUploadResults Failed(Error error, string zipFileName) =>
        new(false, "", error, zipFileName);
}
