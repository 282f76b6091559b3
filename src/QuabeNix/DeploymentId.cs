using System;
using System.Globalization;

namespace QuabeNix;

/// <summary>The row id of a deployment; its text is the number, which AsRowId parses back.</summary>
[Serializable]
public class DeploymentId
{
    public DeploymentId(long value)
    {
        Value = value;
    }

    public long Value { get; }

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
