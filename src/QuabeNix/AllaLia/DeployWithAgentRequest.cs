namespace QuabeNix.AllaLia;

public sealed class DeployWithAgentRequest : IAgentMessage
{
    public DeployWithAgentRequest(byte[] data, DeploymentId deploymentId, DeployRunnerProgramFiles deployFiles) { }
    public byte[] Data { get; }
    public DeployRunnerProgramFiles DeployFiles { get; }
    public DeploymentId DeploymentId { get; }
}
