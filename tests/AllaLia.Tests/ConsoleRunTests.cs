using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

/// <summary>The console run (Program's default branch in a Debug build) until Ctrl+C.</summary>
public sealed class ConsoleRunTests
{
    [Fact]
    public void TheRunSendsOneStartEventAHeartbeatWithAScanAndTheStopEvent()
    {
        using var site = new TestSite();
        var service = ConfigTests.StartProgramInfo().Resolve<IAgentService>();
        var started = DateTime.UtcNow;

        // StartConsole is private and blocks until the service stops, so it is called through
        // reflection on a pool thread.
        var run = Task.Run(() => typeof(Program).GetMethod("StartConsole", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { service }));
        AgentHeartbeat heartbeat;
        try
        {
            heartbeat = site.WaitFor<AgentHeartbeat>(h => h.Created >= started && h.Scan != null);
        }
        finally
        {
            // This sits in finally so the run is always stopped. Otherwise the run would still be
            // waiting for Ctrl+C when no heartbeat arrived.
            service.StopService(); // what Ctrl+C does
        }

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, run.Result);

        site.WaitFor<AgentStartStopDetails>(e => !e.IsStart && e.EventTime >= started);
        // The run must send exactly one start event, not one per restart.
        Assert.Single(site.Taken.OfType<AgentStartStopDetails>(), e => e.IsStart && e.EventTime >= started);
        Assert.Null(heartbeat.Scan.ScanError);
        var file = Path.GetTempFileName();
        // The scan arrives as a gzip-compressed SQLite database.
        Compression.DecompressFileFromGzipBytes(heartbeat.Scan.Data, file);
        using (var db = SqliteConnection.OpenFile(file, readOnly: true))
            Assert.Equal(Environment.MachineName, db.QueryString("select ComputerName from Computer"));
        File.Delete(file);
    }
}
