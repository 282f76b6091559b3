using QuabeNix.Data.SQLite;

namespace QuabeNix.Data;

/// <summary>The DatabaseManager over a SQLite file; the run-time type of DatabaseManager.Current.</summary>
public class SqliteDatabaseManager : DatabaseManager
{
    /// <summary>Opens (creating when missing) the database file and its DatabaseInfo and Settings tables.</summary>
    public SqliteDatabaseManager(IDatabaseSchema schema, ITargetDatabaseConfig config)
    {
        Schema = schema;
        Config = config;
        using var connection = SqliteConnection.OpenFile(config.DatabaseFile);
        connection.Schema.CreateTable(DatabaseInfoTable, null, "Version", "RequiredVersion");
        connection.Schema.CreateTable("Settings", null, "Name", "Value");
    }

    /// <summary>The full path of the database file.</summary>
    public string FileName => Config.DatabaseFile.FullName;
}
