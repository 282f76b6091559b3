using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace QuabeNix.Data.SQLite;

/// <summary>An open SQLite database file with small query helpers; parameters are written @0, @1 ...</summary>
public sealed class SqliteConnection : ISqliteConnection
{
    private readonly Mono.Data.Sqlite.SqliteConnection _connection;

    private SqliteConnection(Mono.Data.Sqlite.SqliteConnection connection)
    {
        _connection = connection;
        Schema = new SqliteSchema(this);
    }

    public SqliteSchema Schema { get; }

    /// <summary>The transaction open on this connection, which the commands join.</summary>
    internal Mono.Data.Sqlite.SqliteTransaction Transaction { get; set; }

    /// <summary>Opens the file read-write, creating it when missing.</summary>
    public static SqliteConnection OpenFile(FileInfo file) => OpenFile(file.FullName, false);

    /// <summary>Opens the file; creates it when missing unless readOnly.</summary>
    public static SqliteConnection OpenFile(string fileName, bool readOnly)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fileName,
            Version = 3,
            ReadOnly = readOnly,
            FailIfMissing = readOnly,
            // Seconds a statement waits for another connection's lock.
            DefaultTimeout = 30,
        };
        var connection = new Mono.Data.Sqlite.SqliteConnection(builder.ConnectionString);
        connection.Open();
        return new SqliteConnection(connection);
    }

    /// <summary>Begins a transaction; immediate takes the write lock at once. Disposing it uncommitted rolls back.</summary>
    public SqliteTransaction BeginTransaction(bool immediate)
    {
        Transaction = _connection.BeginTransaction(immediate ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
        return new SqliteTransaction(this, Transaction);
    }

    public void Execute(string sql, params object[] args)
    {
        using var command = CreateCommand(sql, args);
        command.ExecuteNonQuery();
    }

    /// <summary>Inserts one row: columns is the comma-separated column list, values follow it in order.</summary>
    public void Insert(string table, string columns, params object[] values) =>
        Execute($"insert into [{table}] ({columns}) values ({string.Join(", ", values.Select((_, index) => "@" + index))})", values);

    /// <summary>Runs a query and reads every row before it returns.</summary>
    public IEnumerable<SqliteRow> Query(string sql, params object[] args)
    {
        using var command = CreateCommand(sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<SqliteRow>();
        while (reader.Read())
        {
            var row = new SqliteRow();
            for (var i = 0; i < reader.FieldCount; i++)
                row.Add(reader.GetName(i), reader.GetValue(i));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The first column of the first row as a string; null when there is no row or the value is null.</summary>
    public string QueryString(string sql, params object[] args)
    {
        using var command = CreateCommand(sql, args);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public void Dispose() => _connection.Dispose();

    private SqliteCommand CreateCommand(string sql, object[] args)
    {
        var command = new SqliteCommand(sql, _connection, Transaction);
        for (var i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
        return command;
    }
}
