using System;
using System.Security.Cryptography;
using System.Text;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix;

/// <summary>
/// The process-wide manager of the application database (Agent.db): its DatabaseInfo table (Version,
/// RequiredVersion) and its Settings table (Name, Value), whose values are stored encrypted with the schema's key.
/// </summary>
public class DatabaseManager : IDatabaseManager
{
    internal const string DatabaseInfoTable = "DatabaseInfo";

    private byte[] _settingsKey;

    public ITargetDatabaseConfig Config { get; protected set; }

    protected IDatabaseSchema Schema { get; set; }

    /// <summary>The manager Initialize created; null before.</summary>
    public static DatabaseManager Current { get; private set; }

    /// <summary>The folder of the database file.</summary>
    public string DirectoryName => Config.DatabaseFile.DirectoryName;

    public static bool IsInitialized => Current != null;

    public ISqliteConnection Connect() => SqliteConnection.OpenFile(Config.DatabaseFile);

    /// <summary>Opens (creating when missing) the database of config, with its DatabaseInfo and Settings tables, as Current.</summary>
    public static void Initialize(IDatabaseSchema schema, ITargetDatabaseConfig config) =>
        Current = new SqliteDatabaseManager(schema, config);

    /// <summary>The setting's value; null when there is none.</summary>
    public string ReadSetting(string name)
    {
        using var connection = SqliteConnection.OpenFile(Config.DatabaseFile);
        var stored = connection.QueryString("select Value from Settings where Name = @0", name);
        return stored == null ? null : DecryptValue(stored);
    }

    /// <summary>Stores the setting's value; null deletes the setting.</summary>
    public void WriteSetting(string name, string value)
    {
        using var connection = SqliteConnection.OpenFile(Config.DatabaseFile);
        using var transaction = connection.BeginTransaction(true);
        connection.Execute("delete from Settings where Name = @0", name);
        if (value != null)
            connection.Insert("Settings", "Name, Value", name, EncryptValue(value));
        transaction.Commit();
    }

    /// <summary>
    /// Runs the schema's Initialize and PostInitialize with the version the database was last written by
    /// (0.0 for a new one), then records the application version and the schema's minimum version.
    /// </summary>
    public void UpdateSchema()
    {
        Version oldVersion;
        using (var connection = SqliteConnection.OpenFile(Config.DatabaseFile))
            oldVersion = connection.QueryString($"select Version from {DatabaseInfoTable}").AsVersion() ?? new Version(0, 0);
        Schema.Initialize(oldVersion);
        Schema.PostInitialize(oldVersion);
        using (var connection = SqliteConnection.OpenFile(Config.DatabaseFile))
        using (var transaction = connection.BeginTransaction(true))
        {
            connection.Execute($"delete from {DatabaseInfoTable}");
            connection.Insert(DatabaseInfoTable, "Version, RequiredVersion", Schema.ApplicationVersion.ToString(), Schema.MinimumVersion.ToString());
            transaction.Commit();
        }
    }

    /// <summary>
    /// Switches the database to the current date format. This manager has only ever stored dates in the
    /// round-trip form (ToRoundTripString), so there is nothing to convert.
    /// </summary>
    public void UseNewDates()
    {
    }

    // Values are stored as the schema's EncryptionMethod says; Rijndael (the only one) is AES with a
    // 256-bit key hashed from ApplicationEncryptionKey, stored as base64 of a random IV and the cipher text.
    private string EncryptValue(string value)
    {
        using var aes = CreateAes();
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var plain = Encoding.UTF8.GetBytes(value);
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var stored = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(stored, 0);
        cipher.CopyTo(stored, aes.IV.Length);
        return Convert.ToBase64String(stored);
    }

    private string DecryptValue(string stored)
    {
        var bytes = Convert.FromBase64String(stored);
        using var aes = CreateAes();
        var iv = new byte[aes.BlockSize / 8];
        Array.Copy(bytes, iv, iv.Length);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length));
    }

    private Aes CreateAes()
    {
        if (_settingsKey == null)
        {
            using var sha = SHA256.Create();
            _settingsKey = sha.ComputeHash(Encoding.UTF8.GetBytes(Schema.ApplicationEncryptionKey));
        }
        var aes = Aes.Create();
        aes.Key = _settingsKey;
        return aes;
    }
}
