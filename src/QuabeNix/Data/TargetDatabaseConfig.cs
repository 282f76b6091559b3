using System;
using System.IO;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Data;

/// <summary>
/// The application database in the Database sub-folder of the product's common data folder (the top level
/// of that folder is cleaned of old files, and the message queues live beside the database).
/// </summary>
public sealed class TargetDatabaseConfig : ITargetDatabaseConfig
{
    private readonly IDatabaseSchemaInfo _schema;

    public TargetDatabaseConfig(IDatabaseSchemaInfo schema)
    {
        _schema = schema;
        var folder = Directory.CreateDirectory(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Database"));
        DatabaseFile = new FileInfo(Path.Combine(folder.FullName, schema.FileName));
    }

    public FileInfo DatabaseFile { get; }

    /// <summary>True when the database records a RequiredVersion above the application's version.</summary>
    public bool ApplicationRequiresUpgrade => RequiredVersion is { } required && required > _schema.ApplicationVersion;

    public void ThrowIfApplicationRequiresUpgrade()
    {
        if (ApplicationRequiresUpgrade)
            throw new InvalidOperationException($"{DatabaseFile.FullName} requires version {RequiredVersion} of the application; this is version {_schema.ApplicationVersion}.");
    }

    /// <summary>Creates and deletes a file in the database folder; throws when that is not allowed.</summary>
    public void VerifyWriteAccessToDatabaseDirectory()
    {
        var probe = Path.Combine(DatabaseFile.DirectoryName, Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(probe, "");
        File.Delete(probe);
    }

    // Null when the database or its DatabaseInfo table has not been created.
    private Version RequiredVersion
    {
        get
        {
            if (!File.Exists(DatabaseFile.FullName))
                return null;
            using var connection = SqliteConnection.OpenFile(DatabaseFile.FullName, readOnly: true);
            if (connection.QueryString("select name from sqlite_master where type = 'table' and name = @0", DatabaseManager.DatabaseInfoTable) == null)
                return null;
            return connection.QueryString($"select RequiredVersion from {DatabaseManager.DatabaseInfoTable}").AsVersion();
        }
    }
}
