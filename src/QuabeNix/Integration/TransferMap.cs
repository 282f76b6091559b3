namespace QuabeNix.Integration;

public sealed class TransferMap : Transfer
{
}
