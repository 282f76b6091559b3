namespace QuabeNix.Adaptation.Providers;

/// <summary>How a database's settings values are encrypted.</summary>
public enum DatabaseEncryptionMethod
{
    /// <summary>Rijndael (AES) with a key derived from the schema's ApplicationEncryptionKey.</summary>
    Rijndael,
}
