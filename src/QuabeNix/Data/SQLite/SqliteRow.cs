using System;
using System.Collections.Generic;

namespace QuabeNix.Data.SQLite;

/// <summary>A result row by column name (case-insensitive).</summary>
public sealed class SqliteRow
{
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The column's value; null for a database null and for a column the query did not select.</summary>
    public object this[string name] => _values.TryGetValue(name, out var value) && value is not DBNull ? value : null;

    internal void Add(string name, object value) => _values[name] = value;
}
