using System;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.Protocol;

public abstract class ProtocolConnection
{
    protected ProtocolConnection() { }
    protected abstract IRsaPrivateKey PrivateKey { get; }
    public void AddHeader(string name, string value) => throw new NotSupportedException();
    protected abstract IStreamerSurrogate CreateCancellationTokenSurrogate();
    protected abstract IStreamerSurrogate CreateProgressActionSurrogate(Type progressType);
    protected abstract IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType);
    protected abstract IRsaPublicKey GetPublicKeyForConnectedSystem();
}
