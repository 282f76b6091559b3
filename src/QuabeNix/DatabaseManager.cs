using System;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix;

public class DatabaseManager : IDatabaseManager
{
    public ITargetDatabaseConfig Config { get; }
    public static DatabaseManager Current { get; }
    public string DirectoryName { get; }
    public static bool IsInitialized { get; }
    public ISqliteConnection Connect() => throw new NotSupportedException();
    public static void Initialize(IDatabaseSchema schema, ITargetDatabaseConfig config) => throw new NotSupportedException();
    public string ReadSetting(string name) => throw new NotSupportedException();
    public void UpdateSchema() => throw new NotSupportedException();
    public void UseNewDates() => throw new NotSupportedException();
    public void WriteSetting(string name, string value) => throw new NotSupportedException();
}
