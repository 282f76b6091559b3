namespace QuabeNix.AllaLia;

public sealed class DeployWithAgentResponse : IAgentMessage
{
    public DeployWithAgentResponse(byte[] data, DeploymentId deploymentId) { }
}
