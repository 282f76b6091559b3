/*
 * Agent-wide services: database, inbound and outbound queues, private key and server settings,
 * plus the agent id and a call that applies a config file. DeployRunner reaches its database and
 * queues only through this.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.AllaLia
{
    internal interface IAgentProgram
    {
        [NotNull]
        IAgentDataManager Database { get; }

        Guid AgentId { get; }

        [NotNull]
        IAgentInboundMessageQueue InboundMessageQueue { get; }

        [NotNull]
        IAgentOutboundMessageQueue OutboundMessageQueue { get; }

        [NotNull]
        IRsaPrivateKey PrivateKey { get; }

        [NotNull]
        IServerConfig Server { get; }

        void ApplyConfigFile([NotNull] string fileName);
    }
}
