using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace QuabeNix.Data;

/// <summary>An RSA public key; its text form is the &lt;RSAKeyValue&gt; XML (Modulus, Exponent).</summary>
public sealed class RsaPublicKey : IRsaPublicKey
{
    private readonly RSAParameters _parameters;

    /// <summary>Reads an &lt;RSAKeyValue&gt; element; throws on a malformed one.</summary>
    public RsaPublicKey(XElement xml)
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(xml.ToString(SaveOptions.DisableFormatting));
        _parameters = rsa.ExportParameters(false);
    }

    internal RsaPublicKey(RSAParameters parameters) =>
        _parameters = new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };

    /// <summary>The key as a CryptoAPI public key blob (ImportCspBlob reads it back).</summary>
    public byte[] Serialize()
    {
        using var rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(_parameters);
        return rsa.ExportCspBlob(false);
    }

    public XElement ToXml() =>
        new("RSAKeyValue",
            new XElement("Modulus", Convert.ToBase64String(_parameters.Modulus)),
            new XElement("Exponent", Convert.ToBase64String(_parameters.Exponent)));

    public override string ToString() => ToXml().ToString(SaveOptions.DisableFormatting);

    public override bool Equals(object obj) =>
        obj is RsaPublicKey other &&
        _parameters.Modulus.SequenceEqual(other._parameters.Modulus) &&
        _parameters.Exponent.SequenceEqual(other._parameters.Exponent);

    public override int GetHashCode() => BitConverter.ToInt32(_parameters.Modulus, _parameters.Modulus.Length - 4);
}
