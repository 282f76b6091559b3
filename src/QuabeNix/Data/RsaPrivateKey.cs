namespace QuabeNix.Data;

public sealed class RsaPrivateKey
{
}
