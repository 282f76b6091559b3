using System;
using System.Security.Cryptography;
using System.Xml.Linq;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix;

/// <summary>
/// The framework's IMessageFactory, registered by the product assemblies. The agent's own
/// bundles are signed with the agent key when they are sent (ExternalClientConnection,
/// InternalClient); a bundle received from a server is only opened when its signature
/// verifies with the server public key.
/// </summary>
internal sealed class MessageFactory : IMessageFactory
{
    public IAgentMessage CreateAgentMessage(IBundledMessage message, IRsaPublicKey serverPublicKey)
    {
        if (message.Data.IsEmpty())
            return null;

        // A bundle that came through a client carries the channel it came through; it must be
        // signed by the server. A bundle the agent made itself (a re-queued request) has none.
        if (message.Extended.StatusFromQueue != null)
        {
            var signature = (message as BundledMessage)?.Signature;
            if (signature.IsEmpty() || !Verify(serverPublicKey, message.Data, signature))
                throw new CryptographicException($"The signature of message {message} does not match the server public key.");
        }

        return Streamer.Deserialize<IAgentMessage>(message.Data, false);
    }

    public IBundledMessage CreateBundledMessage(IAgentMessage message, Guid agentId, IRsaPublicKey serverPublicKey) =>
        new BundledMessage(Guid.NewGuid(), agentId, message.GetType().Name, new Streamer().Serialize(message), null, null);

    public IBundledMessage CreateBundledMessage(Guid agentId, IRsaPublicKey serverPublicKey, byte[] data, byte[] signature, AgentStatus status)
    {
        var bundle = new BundledMessage(Guid.NewGuid(), agentId, status.ToString(), data, signature, null);
        bundle.Extended.StatusFromQueue = status;
        return bundle;
    }

    public IBundledMessage CreateEmptyMessage(Guid agentId, IRsaPublicKey serverPublicKey) =>
        new BundledMessage(Guid.NewGuid(), agentId, "Poll", null, null, null);

    /// <summary>Checks a signature made by IRsaPrivateKey.Sign (SHA-256, PKCS#1 v1.5).</summary>
    private static bool Verify(IRsaPublicKey key, byte[] data, byte[] signature)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(key.ToXml().ToString(SaveOptions.DisableFormatting));
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
