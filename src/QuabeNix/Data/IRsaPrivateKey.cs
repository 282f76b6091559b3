namespace QuabeNix.Data;

public interface IRsaPrivateKey
{
    IRsaPublicKey PublicKey { get; }
    /// <summary>
    /// ExternalClientConnection sends this signature over the request body, base64-encoded.
    /// </summary>
    byte[] Sign(byte[] data);
}
