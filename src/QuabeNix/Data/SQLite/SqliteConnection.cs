using System;
using System.Collections.Generic;
using System.IO;

namespace QuabeNix.Data.SQLite;

public sealed class SqliteConnection : ISqliteConnection
{
    public SqliteSchema Schema { get; }
    public SqliteTransaction BeginTransaction(bool immediate) => throw new NotSupportedException();
    public void Execute(string sql, params object[] args) => throw new NotSupportedException();
    public void Insert(string table, string columns, params object[] values) => throw new NotSupportedException();
    public static SqliteConnection OpenFile(FileInfo file) => throw new NotSupportedException();
    public static SqliteConnection OpenFile(string fileName, bool readOnly) => throw new NotSupportedException();
    public IEnumerable<SqliteRow> Query(string sql) => throw new NotSupportedException();
    public string QueryString(string sql) => throw new NotSupportedException();
    public void Dispose() => throw new NotSupportedException();
}
