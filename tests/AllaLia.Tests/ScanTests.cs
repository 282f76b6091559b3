using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

// AgentScanner runs the scanner stand-in from beside AllaLia.exe on scan files in the agent's database folder.
public sealed class ScanTests : IDisposable
{
    /// <summary>
    /// These fields are static, so what one test leaves in them carries over to the next unless it
    /// is set again here.
    /// </summary>
    static readonly FieldInfo LastADScan = typeof(AgentScanner).GetField("_lastADScan", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo CachedCurrentUser = typeof(AgentScanner).GetField("_cachedCurrentUser", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo CachedADDisplayName = typeof(AgentScanner).GetField("_cachedADDisplayName", BindingFlags.NonPublic | BindingFlags.Static);

    readonly DirectoryInfo _folder;
    readonly string[] _files;
    readonly Queue _queue = new();
    readonly AgentScanner _scanner;

    public ScanTests()
    {
        ConfigTests.StartProgram();
        _folder = new DirectoryInfo(DatabaseManager.Current.DirectoryName);
        _files = Directory.GetFiles(_folder.FullName);
        // AgentScanner has no public constructor. It is built around the test's own Queue, so a
        // scan's response can be read back from Messages.
        _scanner = (AgentScanner)Activator.CreateInstance(typeof(AgentScanner), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _queue }, null);
        // MinValue lies more than six hours back, so each test starts with the directory scan due,
        // whatever an earlier test left.
        LastADScan.SetValue(null, DateTime.MinValue);
    }

    public void Dispose()
    {
        // Only files that appeared during the test are deleted. The agent's database and anything
        // already in the folder stay.
        foreach (var file in Directory.GetFiles(_folder.FullName).Except(_files))
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ScanRequestOfTheServerIsAnsweredWithTheScannedFile()
    {
        using var site = new TestSite();
        // The tick count makes the id differ from any response that an earlier run left in the
        // agent's outbound queue.
        var id = DateTime.UtcNow.Ticks;

        site.Agent.InboundMessageQueue.Enqueue(new AgentScanRequest(new ComputerScanId(id), ScanFile("Computer")));

        // Other messages can arrive first, so only the response carrying this request's id is
        // taken.
        var response = site.WaitFor<AgentScanResponse>(r => r.RequestId?.Value == id);
        Assert.Null(response.ScanError);
        using var db = Open(response.Data);
        Assert.Equal(Environment.MachineName, db.QueryString("select ComputerName from Computer"));
        Assert.Null(db.QueryString("select Error from Scanners"));
    }

    [Fact]
    public void DirectoryIsScannedEverySixHoursAndItsUserCachedBetween()
    {
        // The directory look-up fails here (the row's ADDisplayNameError), so no names are cached for the scans between.
        _scanner.RunHeartbeatScan(CancellationToken.None);
        _scanner.RunHeartbeatScan(CancellationToken.None);
        // HeartbeatScan.db.bak is what the last heartbeat scan left. After two scans it is the
        // second one, which skipped the directory.
        using (var db = SqliteConnection.OpenFile(Path.Combine(_folder.FullName, "HeartbeatScan.db.bak"), readOnly: true))
        {
            Assert.Null(db.QueryString("select Name from Scanners where Name = 'ActiveDirectory'"));
            Assert.Null(db.QueryString("select Value from Settings where Name = 'CurrentUser'"));
        }

        // The names a successful look-up left are passed on, and kept, by the scans between.
        CachedCurrentUser.SetValue(null, $@"{Environment.UserDomainName}\{Environment.UserName}");
        CachedADDisplayName.SetValue(null, "Display Name");
        _scanner.RunHeartbeatScan(CancellationToken.None);
        _scanner.RunHeartbeatScan(CancellationToken.None);
        using (var db = SqliteConnection.OpenFile(Path.Combine(_folder.FullName, "HeartbeatScan.db.bak"), readOnly: true))
        {
            Assert.Equal(Environment.UserName, db.QueryString("select Value from Settings where Name = 'CurrentUser'").Split('\\').Last());
            Assert.Equal("Display Name", db.QueryString("select ADDisplayName from Computer"));
        }

        // Exactly six hours back makes the next scan the directory one again. The clock only moves
        // on, so the gap stays at six hours or more.
        LastADScan.SetValue(null, DateTime.Now.AddHours(-6));
        _scanner.RunHeartbeatScan(CancellationToken.None);
        using (var db = SqliteConnection.OpenFile(Path.Combine(_folder.FullName, "HeartbeatScan.db.bak"), readOnly: true))
        {
            Assert.NotNull(db.QueryString("select Name from Scanners where Name = 'ActiveDirectory'"));
            // The directory scan fails again and drops the names that were cached before it.
            Assert.Null(db.QueryString("select Value from Settings where Name = 'CurrentUser'"));
        }
    }

    [Fact]
    public void FailingScannerAnswersWithItsExitCodeAndOutput()
    {
        // Passing null leaves the scan file without a Scanners table. The scanner then fails with
        // exit code 1, and its output is kept in Data["AllData"].
        var response = RunRequest(18, null);

        Assert.Contains("exit code: 1", response.ScanError.Message);
        Assert.Contains("no such table: Scanners", (string)response.ScanError.Data["AllData"]);
    }

    [Fact]
    public void ScanFileNameReusesAStaleFile()
    {
        // The stale file has the name the request's id gives. The scan must overwrite it rather
        // than pick "19-1.db".
        File.WriteAllText(Path.Combine(_folder.FullName, "19.db"), "stale");

        RunRequest(19, "Computer");

        Assert.False(File.Exists(Path.Combine(_folder.FullName, "19-1.db")));
        Assert.True(Compression.IsGzipBytes(File.ReadAllBytes(Path.Combine(_folder.FullName, "19.db"))));
    }

    AgentScanResponse RunRequest(long id, string scanner)
    {
        _scanner.RunScan(new AgentScanRequest(new ComputerScanId(id), ScanFile(scanner)), new Client());
        // RunScan answers through the queue, so exactly one message is expected. Client.Submit
        // returns null.
        return (AgentScanResponse)_queue.Messages.Single();
    }

    /// <summary>A gzipped scan file with its Settings table and, unless null, a Scanners table listing the scanner.</summary>
    byte[] ScanFile(string scanner)
    {
        // A Guid name keeps request files apart, and Dispose removes them.
        var file = Path.Combine(_folder.FullName, Guid.NewGuid() + ".request.db");
        using (var db = SqliteConnection.OpenFile(file, readOnly: false))
        {
            db.Schema.CreateTable("Settings", null, "Name", "Value");
            if (scanner != null)
            {
                db.Schema.CreateTable("Scanners", "ScannerId", "Name", "Error");
                db.Insert("Scanners", "Name", scanner);
            }
        }
        // This runs after the connection is disposed, so the whole database is on disk before it
        // is compressed.
        return Compression.CompressToGzip(File.ReadAllBytes(file));
    }

    SqliteConnection Open(byte[] gzip)
    {
        var file = Path.Combine(_folder.FullName, Guid.NewGuid() + ".db");
        Compression.DecompressFileFromGzipBytes(gzip, file);
        return SqliteConnection.OpenFile(file, readOnly: true);
    }

    sealed class Queue : IAgentOutboundMessageQueue
    {
        public readonly List<IAgentMessage> Messages = new();
        public void Enqueue(IAgentMessage message) => Messages.Add(message);
        /// <summary>
        /// Failures are ignored; the tests only look at Messages.
        /// </summary>
        public void Fail(IBundledMessage message, Exception error) { }
    }

    sealed class Client : IAgentClient
    {
        public IBundledMessage Submit(IBundledMessage message) => null;
        public void Dispose() { }
    }
}
