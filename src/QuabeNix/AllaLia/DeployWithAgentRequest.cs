using System;

namespace QuabeNix.AllaLia;

/// <summary>Server asks the agent to run a deployment in the deploy runner.</summary>
[Serializable]
public sealed class DeployWithAgentRequest : IAgentMessage
{
    public DeployWithAgentRequest(byte[] data, DeploymentId deploymentId, DeployRunnerProgramFiles deployFiles)
    {
        Data = data;
        DeploymentId = deploymentId;
        DeployFiles = deployFiles;
    }

    public byte[] Data { get; }

    public DeployRunnerProgramFiles DeployFiles { get; }

    public DeploymentId DeploymentId { get; }
}
