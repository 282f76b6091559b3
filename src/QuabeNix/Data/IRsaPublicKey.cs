using System.Xml.Linq;

namespace QuabeNix.Data;

public interface IRsaPublicKey
{
    /// <summary>
    /// A CryptoAPI public key blob; ToXml gives the RSAKeyValue XML instead.
    /// </summary>
    byte[] Serialize();
    XElement ToXml();
}
