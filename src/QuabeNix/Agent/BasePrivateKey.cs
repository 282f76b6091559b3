using System;
using QuabeNix.Data;

namespace QuabeNix.Agent;

public abstract class BasePrivateKey : IRsaPrivateKey
{
    protected BasePrivateKey(IDatabaseManager database) { }
    public IRsaPublicKey PublicKey { get; }
    protected virtual string Decrypt(string encrypted) => throw new NotSupportedException();
    protected virtual string Encrypt(RsaPrivateKey key) => throw new NotSupportedException();
    public byte[] Sign(byte[] data) => throw new NotSupportedException();
}
