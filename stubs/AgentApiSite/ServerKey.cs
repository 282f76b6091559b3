// Stand-in for the cloud agent API: the server's own RSA key pair, kept in a file so that the
// agent configured once keeps trusting the site across restarts.

using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using QuabeNix.Data;

namespace QuabeNix.Stubs.AgentApiSite;

public sealed class ServerKey
{
    private const string Hash = "SHA256";

    private readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(2048);

    private ServerKey(string privateKeyXml)
    {
        if (privateKeyXml != null)
            Rsa.FromXmlString(privateKeyXml);
        PublicKey = new RsaPublicKey(XElement.Parse(Rsa.ToXmlString(false)));
    }

    public IRsaPublicKey PublicKey { get; }

    /// <summary>Reads the key pair from the file, or creates one and writes it there.</summary>
    public static ServerKey LoadOrCreate(string fileName)
    {
        if (File.Exists(fileName))
            return new ServerKey(File.ReadAllText(fileName));

        var key = new ServerKey(null);
        File.WriteAllText(fileName, key.Rsa.ToXmlString(true));
        return key;
    }

    public byte[] Sign(byte[] data) => Rsa.SignData(data, Hash);

    public static bool Verify(XElement publicKey, byte[] data, byte[] signature)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(publicKey.ToString(SaveOptions.DisableFormatting));
        return rsa.VerifyData(data, Hash, signature);
    }
}
