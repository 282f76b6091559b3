using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace QuabeNix;

/// <summary>The id of a server-side scan job; its text (the number) names the scan's files.</summary>
[Serializable]
[DataContract]
public class ComputerScanId
{
    public ComputerScanId(long value)
    {
        Value = value;
    }

    [DataMember]
    public long Value { get; private set; }

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
