/*
 * Agent database operations beyond IAgentDatabase: heartbeat interval, named settings, agent
 * config, external error, and the last deployment id, which DeployRunner stores before each
 * deployment and attaches to its responses.
 */
using System;
using QuabeNix.ZALVOTOInventory.Integration;

namespace QuabeNix.AllaLia
{
    internal interface IAgentDataManager : IAgentDatabase
    {
        TimeSpan AgentHeartbeatInterval { get; set; }

        [CanBeNull]
        DeploymentId GetLastDeployRunnerId();

        void Initialize();

        Error ReadExternalError();

        [CanBeNull]
        string ReadSetting([NotNull] string name);

        void SaveAgentConfig([NotNull] AgentConfigFile configFile);

        void SetLastDeployRunnerId([CanBeNull] DeploymentId deploymentId);

        void WriteSetting([NotNull] string name, [CanBeNull] string value);
    }
}
