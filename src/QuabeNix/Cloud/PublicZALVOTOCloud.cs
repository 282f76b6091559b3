using System.Net;

namespace QuabeNix.Cloud;

/// <summary>The framework's IPublicZALVOTOCloud, registered by the product assemblies.</summary>
internal sealed class PublicZALVOTOCloud : IPublicZALVOTOCloud
{
    /// <summary>Names the product to the server and lets the system proxy use the machine's credentials.</summary>
    public void PrepareClient(WebClient client)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        client.Headers[HttpRequestHeader.UserAgent] = $"{AppInfo.Entry.ProductName}/{AppInfo.Entry.Version}";
        if (client.Proxy != null)
            client.Proxy.Credentials = CredentialCache.DefaultCredentials;
    }
}
