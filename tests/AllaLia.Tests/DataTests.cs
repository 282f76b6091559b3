using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

public sealed class DataTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DataTests-" + Guid.NewGuid().ToString("N")));

    public void Dispose() => _folder.Delete(true);

    private SqliteDatabaseManager CreateDatabase() => new(new TestSchema(), new Config(new FileInfo(Path.Combine(_folder.FullName, "Agent.db"))));

    [Fact]
    public void SqliteRowsParametersAndAddedColumns()
    {
        var file = Path.Combine(_folder.FullName, "Scan.db");
        using (var db = SqliteConnection.OpenFile(file, readOnly: false))
        {
            db.Schema.CreateTable("Computer", "ComputerId", "CurrentUser");
            // Creating the table again with an extra column adds ADDisplayName to the existing
            // table.
            db.Schema.CreateTable("Computer", "ComputerId", "CurrentUser", "ADDisplayName");
            // The apostrophe only goes in intact if values are passed as parameters and not pasted
            // into the SQL.
            db.Insert("Computer", "CurrentUser, ADDisplayName", "o'neil", null);
            db.Execute("insert into Computer (CurrentUser) values (@0)", "second");
        }
        using (var db = SqliteConnection.OpenFile(file, readOnly: true))
        {
            var row = db.Query("select ComputerId, CurrentUser, ADDisplayName from Computer order by ComputerId").First();
            // Ids start at 1 and come back as long.
            Assert.Equal(1L, row["ComputerId"]);
            Assert.Equal("o'neil", row["CurrentUser"]);
            Assert.Null(row["ADDisplayName"]);
            // A column the query did not select also reads as null.
            Assert.Null(row["ADDisplayNameError"]);
            Assert.Equal("2", db.QueryString("select count(*) from Computer"));
            // A query that matches no row gives null.
            Assert.Null(db.QueryString("select CurrentUser from Computer where ComputerId = 3"));
        }
    }

    [Fact]
    public void SettingsAreEncryptedAndNullDeletes()
    {
        var manager = CreateDatabase();
        manager.WriteSetting("ServerHostName", "server.local");
        manager.WriteSetting("ServerHostName", "other.local");
        using (var db = SqliteConnection.OpenFile(manager.FileName, readOnly: true))
        {
            var stored = db.Query("select Value from Settings where Name = 'ServerHostName'").Single()["Value"];
            // The stored value must not contain the plain text.
            Assert.DoesNotContain("other.local", (string)stored);
        }
        // A second manager has to decrypt the value from the file; the first one's state is not
        // used.
        Assert.Equal("other.local", CreateDatabase().ReadSetting("ServerHostName"));

        manager.WriteSetting("ServerHostName", null);
        Assert.Null(manager.ReadSetting("ServerHostName"));
        using (var db = SqliteConnection.OpenFile(manager.FileName, readOnly: true))
            Assert.Equal("0", db.QueryString("select count(*) from Settings"));
    }

    [Fact]
    public void AgentKeyIsCreatedOnceAndSignsWithSha256()
    {
        var manager = CreateDatabase();
        var key = new TestKey(manager);
        var signature = key.Sign(new byte[] { 1, 2, 3 });
        // A second key over the same database gets the same public key, so the key pair is created
        // only once and then kept.
        Assert.Equal(key.PublicKey, new TestKey(manager).PublicKey);

        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(key.PublicKey.ToXml().ToString());
        // The signature must verify as RSA PKCS#1 v1.5 over SHA-256.
        Assert.True(rsa.VerifyData(new byte[] { 1, 2, 3 }, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private sealed class TestKey : BasePrivateKey
    {
        public TestKey(DatabaseManager database) : base(database) { }
    }

    /// <summary>
    /// The version and the minimum are both 1.0, and the initialise hooks do nothing.
    /// </summary>
    private sealed class TestSchema : IDatabaseSchema
    {
        public string ApplicationEncryptionKey => "test key";
        public Version ApplicationVersion => new(1, 0);
        public Version MinimumVersion => new(1, 0);
        public string FileName => "Agent.db";
        public Adaptation.Providers.DatabaseEncryptionMethod EncryptionMethod => default;
        public void Initialize(Version oldVersion) { }
        public void PostInitialize(Version oldVersion) { }
    }

    /// <summary>
    /// This config never asks for an upgrade and skips the write-access check.
    /// </summary>
    private sealed class Config : ITargetDatabaseConfig
    {
        public Config(FileInfo file) => DatabaseFile = file;
        public FileInfo DatabaseFile { get; }
        public bool ApplicationRequiresUpgrade => false;
        public void ThrowIfApplicationRequiresUpgrade() { }
        public void VerifyWriteAccessToDatabaseDirectory() { }
    }
}
