using System;
using System.Collections.Generic;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>A JSON object: named values.</summary>
[Serializable]
public sealed class TransferMap : Transfer
{
    public TransferMap(IEnumerable<KeyValuePair<string, Transfer>> values)
    {
        var map = new Dictionary<string, Transfer>();
        // A repeated key keeps its last value; {"a":1,"a":2} maps a to 2.
        foreach (var value in values)
            map[value.Key] = value.Value;
        Values = map;
    }

    public IReadOnlyDictionary<string, Transfer> Values { get; }

    internal override void WriteJson(StringBuilder json)
    {
        json.Append('{');
        var first = true;
        // Members are written in Dictionary enumeration order, which is not guaranteed to match
        // the input order.
        foreach (var value in Values)
        {
            if (!first)
                json.Append(',');
            first = false;
            WriteString(json, value.Key);
            json.Append(':');
            value.Value.WriteJson(json);
        }
        json.Append('}');
    }
}
