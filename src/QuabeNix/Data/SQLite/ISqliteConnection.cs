using System;

namespace QuabeNix.Data.SQLite;

public interface ISqliteConnection : IDisposable
{
    SqliteSchema Schema { get; }
    void Execute(string sql, params object[] args);
}
