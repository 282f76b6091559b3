namespace QuabeNix.Protocol;

public sealed class ProtocolDebugConfiguration
{
    public ProtocolDebugConfiguration() { }
    public bool UseServerAppDomain { get; }
}
