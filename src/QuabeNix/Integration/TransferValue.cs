using System;
using System.Globalization;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>A JSON string, number or boolean: Value is a string, double or bool.</summary>
[Serializable]
public sealed class TransferValue : Transfer
{
    public TransferValue(string value) => Value = value;

    public TransferValue(double value) => Value = value;

    public TransferValue(bool value) => Value = value;

    public object Value { get; }

    internal override void WriteJson(StringBuilder json)
    {
        switch (Value)
        {
            case bool b: json.Append(b ? "true" : "false"); break;
            // "R" writes a double that parses back to the same value; 0.1 is written as 0.1.
            case double d: json.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
            // Only a string reaches this case, because the constructors accept nothing else.
            default: WriteString(json, (string)Value); break;
        }
    }
}
