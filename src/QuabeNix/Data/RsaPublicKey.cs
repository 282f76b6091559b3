using System;
using System.Xml.Linq;

namespace QuabeNix.Data;

public sealed class RsaPublicKey : IRsaPublicKey
{
    public RsaPublicKey(XElement xml) { }
    public byte[] Serialize() => throw new NotSupportedException();
    public XElement ToXml() => throw new NotSupportedException();
}
