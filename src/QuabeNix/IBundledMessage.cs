namespace QuabeNix;

public interface IBundledMessage
{
    byte[] Data { get; }
    BundledMessageExtended Extended { get; }
    OutstandingMessages OutstandingMessages { get; }
}
