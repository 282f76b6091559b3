using System.Net;

namespace QuabeNix.Cloud;

/// <summary>
/// The hook that sets up a WebClient before a request; PublicZALVOTOCloud implements it.
/// </summary>
public interface IPublicZALVOTOCloud
{
    void PrepareClient(WebClient client);
}
