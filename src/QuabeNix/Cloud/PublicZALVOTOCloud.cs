using System;
using System.Net;

namespace QuabeNix.Cloud;

/// <summary>The framework's IPublicZALVOTOCloud, registered by the product assemblies.</summary>
internal sealed class PublicZALVOTOCloud : IPublicZALVOTOCloud
{
    public void PrepareClient(WebClient client) => throw new NotSupportedException();
}
