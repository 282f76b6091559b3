using System;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>
/// The JSON null. TransferFormat also returns it for empty or malformed text.
/// </summary>
[Serializable]
public sealed class TransferNull : Transfer
{
    public TransferNull() { }

    internal override void WriteJson(StringBuilder json) => json.Append("null");
}
