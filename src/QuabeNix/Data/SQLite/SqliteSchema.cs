using System;

namespace QuabeNix.Data.SQLite;

public sealed class SqliteSchema
{
    public void CreateTable(string table, string primaryKey, params string[] columns) => throw new NotSupportedException();
}
