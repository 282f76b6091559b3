namespace QuabeNix.Adaptation.Providers;

public enum DatabaseEncryptionMethod
{
    Rijndael,
}
