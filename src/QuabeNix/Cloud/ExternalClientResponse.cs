using System.Net;

namespace QuabeNix.Cloud;

/// <summary>The cloud agent API's answer: its headers and the bundle it returned, if any.</summary>
public sealed class ExternalClientResponse
{
    public ExternalClientResponse(IBundledMessage bundle, WebHeaderCollection headers)
    {
        Bundle = bundle;
        Headers = headers;
    }

    public IBundledMessage Bundle { get; }

    public WebHeaderCollection Headers { get; }
}
