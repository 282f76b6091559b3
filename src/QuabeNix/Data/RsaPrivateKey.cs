using System.Security.Cryptography;
using System.Xml.Linq;

namespace QuabeNix.Data;

/// <summary>An RSA key pair; signs with SHA-256 and PKCS#1 v1.5 padding.</summary>
public sealed class RsaPrivateKey : IRsaPrivateKey
{
    private readonly RSAParameters _parameters;

    private RsaPrivateKey(RSAParameters parameters)
    {
        _parameters = parameters;
        PublicKey = new RsaPublicKey(parameters);
    }

    /// <summary>Reads the private &lt;RSAKeyValue&gt; XML that ToXml writes.</summary>
    public RsaPrivateKey(XElement xml)
        : this(Import(xml))
    {
    }

    public IRsaPublicKey PublicKey { get; }

    /// <summary>A new 2048-bit key pair.</summary>
    public static RsaPrivateKey Create()
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        return new RsaPrivateKey(rsa.ExportParameters(true));
    }

    public byte[] Sign(byte[] data)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(_parameters);
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>The key pair, private parameters included, as &lt;RSAKeyValue&gt; XML.</summary>
    public XElement ToXml()
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(_parameters);
        return XElement.Parse(rsa.ToXmlString(true));
    }

    private static RSAParameters Import(XElement xml)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(xml.ToString(SaveOptions.DisableFormatting));
        return rsa.ExportParameters(true);
    }
}
