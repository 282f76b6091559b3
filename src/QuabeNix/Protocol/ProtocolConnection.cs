using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.Protocol;

/// <summary>Client side of the product's WCF protocol: the keys of both ends and the outgoing headers.</summary>
public abstract class ProtocolConnection
{
    protected ProtocolConnection() { }

    /// <summary>The key that signs what this end sends.</summary>
    protected abstract IRsaPrivateKey PrivateKey { get; }

    /// <summary>Adds a header in the protocol namespace to the call of the current OperationContextScope.</summary>
    public void AddHeader(string name, string value) =>
        OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(name, ProtocolDefaults.HeaderNamespace, value));

    protected abstract IStreamerSurrogate CreateCancellationTokenSurrogate();

    protected abstract IStreamerSurrogate CreateProgressActionSurrogate(Type progressType);

    protected abstract IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType);

    /// <summary>The other end's key, which verifies what it sends.</summary>
    protected abstract IRsaPublicKey GetPublicKeyForConnectedSystem();
}
