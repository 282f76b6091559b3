using System;
using System.Net;
using QuabeNix.Data;

namespace QuabeNix.Cloud;

public abstract class ExternalClientConnection
{
    protected ExternalClientConnection(Guid agentId, IRsaPrivateKey privateKey) { }
    protected ExternalClientResponse Submit(IBundledMessage message, WebHeaderCollection headers) => throw new NotSupportedException();
}
