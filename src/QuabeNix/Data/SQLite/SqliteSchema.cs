using System;
using System.Linq;

namespace QuabeNix.Data.SQLite;

/// <summary>Table definitions of a connection's database.</summary>
public sealed class SqliteSchema
{
    private readonly SqliteConnection _connection;

    internal SqliteSchema(SqliteConnection connection) => _connection = connection;

    /// <summary>
    /// Creates the table when missing (primaryKey, unless null, as an integer primary key, then the columns
    /// without a type), and adds the columns an existing table lacks.
    /// </summary>
    public void CreateTable(string table, string primaryKey, params string[] columns)
    {
        var existing = _connection.Query($"pragma table_info([{table}])")
                                  .Select(row => (string)row["name"])
                                  .ToList();
        if (existing.Count == 0)
        {
            var definitions = columns.Select(column => $"[{column}]");
            if (primaryKey != null)
                definitions = new[] { $"[{primaryKey}] integer primary key" }.Concat(definitions);
            _connection.Execute($"create table [{table}] ({string.Join(", ", definitions)})");
            return;
        }
        foreach (var column in columns.Where(column => !existing.Contains(column, StringComparer.OrdinalIgnoreCase)))
            _connection.Execute($"alter table [{table}] add column [{column}]");
    }
}
