namespace QuabeNix.Integration;

public sealed class TransferNull : Transfer
{
    public TransferNull() { }
}
