using System;

namespace QuabeNix.Data.SQLite;

/// <summary>A transaction of a SqliteConnection; disposing it without Commit rolls it back.</summary>
public sealed class SqliteTransaction : IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly Mono.Data.Sqlite.SqliteTransaction _transaction;

    internal SqliteTransaction(SqliteConnection connection, Mono.Data.Sqlite.SqliteTransaction transaction)
    {
        _connection = connection;
        _transaction = transaction;
    }

    public void Commit() => _transaction.Commit();

    public void Dispose()
    {
        _transaction.Dispose();
        _connection.Transaction = null;
    }
}
