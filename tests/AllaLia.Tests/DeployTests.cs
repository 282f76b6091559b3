using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using QuabeNix.AllaLia.Deploy;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Integration;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

/// <summary>Deployments through the agent's inbound queue and DeployRunner into the DeployService stand-in.</summary>
public sealed class DeployTests : IDisposable
{
    /// <summary>
    /// All tests share one program per process. Its queues and database keep what earlier tests
    /// left behind.
    /// </summary>
    private readonly IAgentProgram _program = ConfigTests.StartProgram();

    private readonly string[] _outboundBefore;

    /// <summary>
    /// This snapshot is taken before each test. Dispose and Outbound() then only see the files this
    /// test added.
    /// </summary>
    public DeployTests() => _outboundBefore = OutboundFiles();

    // What the tests queued for the server leaves with them.
    public void Dispose()
    {
        foreach (var file in OutboundFiles().Except(_outboundBefore))
            File.Delete(file);
    }

    private static string DataFolder => AppInfo.Entry.ProductCommonAppDataFolder;

    private static string DeployFolder => Path.Combine(DataFolder, "Deploy");

    private static DeployRunner Runner => (DeployRunner)Program.Info.Resolve<IDeployRunner>();

    // The stand-in, built beside the tests.
    private static DeployRunnerProgramFiles RunnerFiles() =>
        new(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory), "1.0", "DeployService.exe");

    private static string MessageQueue(string name) =>
        Directory.CreateDirectory(Path.Combine(DatabaseManager.Current.Config.DatabaseFile.DirectoryName, "MessageQueues", name)).FullName;

    private static string[] OutboundFiles() => Directory.GetFiles(MessageQueue("Outbound"), "*.msg");

    /// <summary>
    /// Each .msg file holds a serialized BundledMessage, and the agent message is serialized again
    /// inside its Data.
    /// </summary>
    private List<IAgentMessage> Outbound() =>
        OutboundFiles().Except(_outboundBefore).Select(f =>
            Streamer.Deserialize<IAgentMessage>(Streamer.Deserialize<BundledMessage>(File.ReadAllBytes(f), false).Data, false)).ToList();

    private static string Output(DeployWithAgentResponse response) => Encoding.UTF8.GetString(Compression.DecompressFromGzip(response.Data));

    private DeployWithAgentResponse WaitForResponse(long deploymentId)
    {
        // This polls up to 300 times, 200 ms apart, which is about 60 s. The sleep comes after
        // each miss.
        for (var i = 0; i < 300; i++, Thread.Sleep(200))
        {
            var response = Outbound().OfType<DeployWithAgentResponse>().FirstOrDefault(r => r.DeploymentId?.Value == deploymentId);
            if (response != null)
                return response;
        }
        throw new TimeoutException($"No DeployWithAgentResponse for deployment {deploymentId}");
    }

    private static void WaitForEmptyInboundQueue()
    {
        // This allows up to 100 × 200 ms = 20 s for the queue to drain, then asserts that it is
        // empty.
        for (var i = 0; i < 100 && Directory.GetFiles(MessageQueue("Inbound"), "*.msg").Any(); i++)
            Thread.Sleep(200);
        Assert.Empty(Directory.GetFiles(MessageQueue("Inbound"), "*.msg"));
    }

    [Fact]
    public void ADeployRunsTheCommandInTheRunnerAndSendsItsOutput()
    {
        // The runner must report the command's exit code, here 3, in its output.
        _program.InboundMessageQueue.Enqueue(new DeployWithAgentRequest(Encoding.UTF8.GetBytes("echo deployed; exit 3"), new DeploymentId(501), RunnerFiles()));

        var output = Output(WaitForResponse(501));
        Assert.Contains("deployed", output);
        Assert.Contains("Exit code: 3", output);
        Assert.True(File.Exists(Path.Combine(DeployFolder, "DeployService.exe")));
        // A heartbeat must carry the hash of what now sits in the Deploy folder.
        var hash = new DeployRunnerProgramFiles(new DirectoryInfo(DeployFolder), null, null).Hash;
        Assert.Contains(Outbound().OfType<AgentHeartbeat>(), h => h.ProgramFilesHash == hash);
        WaitForEmptyInboundQueue();
        // Once the request is done, no pending request file may be left behind.
        Assert.False(File.Exists(Path.Combine(DataFolder, "DeployWithAgentRequest.db")));
    }

    [Fact]
    public void APendingDeployLeftByAStoppedAgentRunsAgain()
    {
        // The runner is installed first so that the pending request has something to run in.
        Runner.UpdateRunnerProgramFiles(RunnerFiles());
        // This is the state a stopped agent leaves behind: the deployment id in the database and
        // the command text in the pending file.
        _program.Database.SetLastDeployRunnerId(new DeploymentId(502));
        File.WriteAllText(Path.Combine(DataFolder, "DeployWithAgentRequest.db"), "echo again");
        // A new process reads the file afresh; this one has looked at it when the database was initialised.
        ((FileInfo)typeof(DeployRunner).GetField("PendingDeployWithAgentRequestFile", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Refresh();

        Runner.EnqueuePendingDeployWithAgentRequest();

        Assert.Contains("again", Output(WaitForResponse(502)));
        WaitForEmptyInboundQueue();
    }

    [Fact]
    public void ARunnerThatCannotBeLoadedAnswersWithTheError()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(folder.FullName, "DeployService.exe"), "not an assembly");
        using var db = SqliteConnection.OpenFile(DatabaseManager.Current.Config.DatabaseFile);
        // The archive is shared with earlier tests, so the count is compared before and after
        // instead of against a fixed number.
        const string failed = "select count(*) from AgentMessageArchive where Name = 'DeployWithAgentRequest' and Type = 'Failed' and Extended like 'AgentInbound%'";
        var before = db.QueryString(failed);
        try
        {
            var files = new DeployRunnerProgramFiles(folder, "0", null);
            _program.InboundMessageQueue.Enqueue(new DeployWithAgentRequest(Encoding.UTF8.GetBytes("echo never"), new DeploymentId(503), files));

            // The load error travels back to the server as a serialized ProtocolError in the
            // response data.
            var error = Streamer.Deserialize<ProtocolError>(WaitForResponse(503).Data, false);
            Assert.ThrowsAny<BadImageFormatException>(error.Throw);
            WaitForEmptyInboundQueue();
            Assert.NotEqual(before, db.QueryString(failed));
        }
        finally
        {
            folder.Delete(true);
            // The update placed this file in the Deploy folder. It is removed so that later
            // deploys in this process do not find it.
            File.Delete(Path.Combine(DeployFolder, "DeployService.exe"));
        }
    }

    [Fact]
    public void ARequestWithoutDataFailsItsMessage()
    {
        using var db = SqliteConnection.OpenFile(DatabaseManager.Current.Config.DatabaseFile);
        const string failed = "select count(*) from AgentMessageArchive where Name = 'DeployWithAgentRequest' and Type = 'Failed'";
        var before = db.QueryString(failed);

        // With empty data and no runner files, no response is awaited. Only the failed message in
        // the archive shows the outcome.
        _program.InboundMessageQueue.Enqueue(new DeployWithAgentRequest(new byte[0], new DeploymentId(504), null));

        WaitForEmptyInboundQueue();
        Assert.NotEqual(before, db.QueryString(failed));
    }

    [Fact]
    public void AFileNameOutsideTheDeployFolderIsRefused()
    {
        var files = new DeployRunnerProgramFiles(null, "1.0", null);
        var data = Compression.CompressToGzip(new byte[] { 1 });
        // Files has no setter, so its backing field is set through reflection.
        typeof(DeployRunnerProgramFiles).GetField("<Files>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(files, new Dictionary<string, byte[]> { { "../DeployTests.outside", data }, { "DeployTests.inside", data } });

        Runner.UpdateRunnerProgramFiles(files);

        Assert.False(File.Exists(Path.Combine(DataFolder, "DeployTests.outside")));
        Assert.True(File.Exists(Path.Combine(DeployFolder, "DeployTests.inside")));
        File.Delete(Path.Combine(DeployFolder, "DeployTests.inside"));
    }

    [Fact]
    public void AFileThatCannotBeWrittenFailsTheUpdate()
    {
        var files = new DeployRunnerProgramFiles(null, "1.0", null);
        typeof(DeployRunnerProgramFiles).GetField("<Files>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(files, new Dictionary<string, byte[]> { { "DeployTests.folder", Compression.CompressToGzip(new byte[] { 1 }) } });
        // A directory with the file's name makes the write fail. The error must name the file in
        // Data["File"].
        var folder = Directory.CreateDirectory(Path.Combine(DeployFolder, "DeployTests.folder"));
        try
        {
            var error = Assert.ThrowsAny<Exception>(() => Runner.UpdateRunnerProgramFiles(files));
            Assert.Equal("DeployTests.folder", error.Data["File"]);
        }
        finally
        {
            // This is a non-recursive delete, so the failed update must have left the folder
            // empty.
            folder.Delete();
        }
    }
}
