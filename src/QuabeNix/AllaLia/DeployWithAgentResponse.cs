using System;

namespace QuabeNix.AllaLia;

/// <summary>Agent → server progress or result of a deployment.</summary>
[Serializable]
public sealed class DeployWithAgentResponse : IAgentMessage
{
    public DeployWithAgentResponse(byte[] data, DeploymentId deploymentId)
    {
        Data = data;
        DeploymentId = deploymentId;
    }

    public byte[] Data { get; }

    public DeploymentId DeploymentId { get; }
}
