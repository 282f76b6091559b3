using System;

namespace QuabeNix.Data.SQLite;

public sealed class SqliteTransaction : IDisposable
{
    public void Commit() => throw new NotSupportedException();
    public void Dispose() => throw new NotSupportedException();
}
