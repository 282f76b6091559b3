namespace QuabeNix;

public class DeploymentId
{
}
