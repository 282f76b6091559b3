using System;
using System.Collections.Generic;

namespace QuabeNix.Diagnostics;

/// <summary>The property values of one WMI object, by property name (case ignored, as in WQL).</summary>
public sealed class WmiRow
{
    private readonly Dictionary<string, object> _values;

    public WmiRow(IDictionary<string, object> values) =>
        _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);

    public object this[string name] => _values[name];
}
