using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>A JSON array.</summary>
[Serializable]
public sealed class TransferList : Transfer
{
    public TransferList(IEnumerable<Transfer> items)
    {
        // Copied into an array when constructed, so a lazy query runs only once and later changes
        // to the source do not show.
        Items = items.ToArray();
    }

    public IReadOnlyList<Transfer> Items { get; }

    internal override void WriteJson(StringBuilder json)
    {
        json.Append('[');
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0)
                json.Append(',');
            Items[i].WriteJson(json);
        }
        json.Append(']');
    }
}
