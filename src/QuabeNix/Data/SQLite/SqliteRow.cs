using System;

namespace QuabeNix.Data.SQLite;

public sealed class SqliteRow
{
    public object this[string name] { get { throw new NotSupportedException(); } }
}
