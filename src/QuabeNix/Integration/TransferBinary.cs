namespace QuabeNix.Integration;

public sealed class TransferBinary : Transfer
{
    public TransferBinary(byte[] data) { }
}
