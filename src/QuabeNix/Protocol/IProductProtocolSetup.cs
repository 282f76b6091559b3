namespace QuabeNix.Protocol;

/// <summary>
/// Has no members; ProductProtocolSetup is the framework's implementation.
/// </summary>
public interface IProductProtocolSetup
{
}
