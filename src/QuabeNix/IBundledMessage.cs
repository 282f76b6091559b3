namespace QuabeNix;

/// <summary>An envelope around one serialized agent message, or around none (a poll).</summary>
public interface IBundledMessage
{
    /// <summary>The serialized message; empty for a poll.</summary>
    byte[] Data { get; }

    BundledMessageExtended Extended { get; }

    /// <summary>The server's messages to this agent that it still counts as outstanding, or null.</summary>
    OutstandingMessages OutstandingMessages { get; }
}
