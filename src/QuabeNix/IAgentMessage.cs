namespace QuabeNix;

/// <summary>
/// Marker for the messages that MessageFactory serializes into bundles and reads back.
/// </summary>
public interface IAgentMessage
{
}
