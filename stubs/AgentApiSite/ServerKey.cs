// Stand-in for the cloud agent API: the server's own RSA key pair, kept in a file so that an
// agent configured once keeps trusting the site across restarts.

using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using QuabeNix.Data;

namespace QuabeNix.Stubs.AgentApiSite;

public static class ServerKey
{
    /// <summary>Reads the key pair from the file, or creates one and writes it there.</summary>
    public static RsaPrivateKey LoadOrCreate(string fileName)
    {
        if (File.Exists(fileName))
            return new RsaPrivateKey(XElement.Load(fileName));

        var key = RsaPrivateKey.Create();
        key.ToXml().Save(fileName);
        return key;
    }

    /// <summary>Checks a signature made by IRsaPrivateKey.Sign (SHA-256, PKCS#1 v1.5).</summary>
    public static bool Verify(XElement publicKey, byte[] data, byte[] signature)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(publicKey.ToString(SaveOptions.DisableFormatting));
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
