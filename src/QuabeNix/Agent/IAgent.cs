namespace QuabeNix.Agent;

/// <summary>
/// Declares no members; implementers share only the type.
/// </summary>
public interface IAgent
{
}
