using QuabeNix.Data;

namespace QuabeNix.AllaLia;

/// <summary>
/// Implemented by AgentPrivateKey; declares nothing beyond IRsaPrivateKey.
/// </summary>
public interface IAgentPrivateKey : IRsaPrivateKey
{
}
