using System.Net;

namespace QuabeNix.Cloud;

public sealed class ExternalClientResponse
{
    public IBundledMessage Bundle { get; }
    public WebHeaderCollection Headers { get; }
}
