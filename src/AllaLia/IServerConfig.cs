/*
 * Server connection settings: agent id, host name, port and the server's RSA public key.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.AllaLia
{
    internal interface IServerConfig
    {
        Guid AgentId { get; }

        [NotNull]
        string HostName { get; }

        int Port { get; }

        [NotNull]
        IRsaPublicKey PublicKey { get; }
    }
}
