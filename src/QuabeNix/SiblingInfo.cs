namespace QuabeNix;

/// <summary>The sibling deploy program that deployments run.</summary>
internal sealed class SiblingInfo : ISiblingInfo
{
    public string ServiceExecutableFileName => "DeployService.exe";
}
