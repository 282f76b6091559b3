namespace QuabeNix.Integration;

public abstract class Transfer
{
    public string AsJson { get; }
    public byte[] BinaryValue { get; }
}
