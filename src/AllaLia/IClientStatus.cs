/*
 * Tracks whether the client is in internal or external mode, the error recorded by SetExternal,
 * the agent status and the current status file.
 */
using System;
using System.IO;

namespace QuabeNix.AllaLia
{
    internal interface IClientStatus
    {
        [NotNull]
        FileInfo CurrentAgentStatusFile { get; }

        Error ExternalError { get; }

        bool IsExternal { get; }

        bool IsInternal { get; }

        QuabeNix.Agent.AgentStatus Status { get; }

        void SetExternal([NotNull] Exception error);

        void SetInternal();
    }
}
