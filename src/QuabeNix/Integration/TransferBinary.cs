using System;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>A binary value; its JSON form is a base64 string.</summary>
[Serializable]
public sealed class TransferBinary : Transfer
{
    readonly byte[] Data;

    public TransferBinary(byte[] data)
    {
        Data = data;
    }

    public override byte[] BinaryValue => Data;

    internal override void WriteJson(StringBuilder json) => WriteString(json, Convert.ToBase64String(Data));
}
