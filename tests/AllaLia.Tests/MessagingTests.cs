using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

public sealed class MessagingTests : IDisposable
{
    /// <summary>
    /// One id is used for every test. Configure writes it into the agent's config so the test
    /// bundles match the agent.
    /// </summary>
    private static readonly Guid AgentId = Guid.NewGuid();

    private readonly Folder _database = new Folder();

    public void Dispose()
    {
        if (_database.DatabaseFile.Directory.Exists)
            _database.DatabaseFile.Directory.Delete(true);
    }

    private static BundledMessage Bundle(IAgentMessage message, RsaPrivateKey signer = null, OutstandingMessages outstanding = null)
    {
        var data = new Streamer().Serialize(message);
        return new BundledMessage(Guid.NewGuid(), AgentId, message.GetType().Name, data, signer?.Sign(data), outstanding);
    }

    [Fact]
    public void TheAgentSendsThroughTheSiteAndFinishesWhatTheSiteQueued()
    {
        using var site = new TestSite();
        var program = site.Agent;
        // The stored interval is removed, so the value read at the end can only come from the
        // site's answer.
        program.Database.WriteSetting("AgentHeartbeatInterval", null);
        // The unique hash picks out this heartbeat among all the ones the site has taken.
        var hash = Guid.NewGuid().ToString();

        program.OutboundMessageQueue.Enqueue(new AgentHeartbeat(null, hash));
        site.WaitFor<AgentHeartbeat>(heartbeat => heartbeat.ProgramFilesHash == hash);

        // The abort goes out with the answer to the agent's next post.
        var abort = site.Api.Queue(new AgentUninstallAbort());
        // This post is made so that the queued abort rides back with its answer.
        program.OutboundMessageQueue.Enqueue(new AgentHeartbeat(null, "next"));
        using var db = SqliteConnection.OpenFile(DatabaseManager.Current.Config.DatabaseFile);
        const string sql = "select count(*) from AgentMessageArchive where MessageGuid = @0 and Type = 'Finished'";
        // This allows up to 1800 × 100 ms = 180 s for the abort to be archived as finished.
        for (var i = 0; i < 1800 && db.QueryString(sql, abort.ToString()) == "0"; i++)
            Thread.Sleep(100);
        Assert.Equal("1", db.QueryString(sql, abort.ToString()));
        // The site asked for one minute; the stored interval is never below the default.
        Assert.Equal(Program.Info.DefaultAgentHeartbeatInterval.ToString(), program.Database.ReadSetting("AgentHeartbeatInterval"));
    }

    [Fact]
    public void TheClientFallsBackToExternalAndBack()
    {
        var program = Configure(RsaPrivateKey.Create());
        var factory = Program.Info.Resolve<IClientFactory>();
        // Nothing listens at the configured port, so the internal connection fails. The client
        // then falls back to external and records this in the settings.
        factory.Status.SetInternal();

        using (var client = factory.CreateClient())
            Assert.IsType<ExternalClient>(client);
        Assert.True(factory.Status.IsExternal);
        Assert.Equal("True", program.Database.ReadSetting("IsExternal"));

        // Going back to internal clears the stored ExternalError.
        factory.Status.SetInternal();
        Assert.True(factory.Status.IsInternal);
        Assert.Null(program.Database.ReadSetting("ExternalError"));
    }

    [Fact]
    public void AFailedSendEndsThePassAndKeepsTheMessage()
    {
        // No site: the external connection goes to the cloud address, which does not resolve here.
        var program = Configure(RsaPrivateKey.Create());
        Program.Info.Resolve<IClientFactory>().Status.SetExternal(new TimeoutException("internal server down"));
        // The failure count left by earlier tests in this process is set back to zero.
        typeof(OutboundMessageQueue).GetField("_sendFailures", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(program.OutboundMessageQueue, 0);
        var outbound = Path.Combine(DatabaseManager.Current.DirectoryName, "MessageQueues", "Outbound");
        var queued = Directory.GetFiles(outbound, "*.msg").Length;
        var trigger = typeof(AgentOutboundMessageQueue).GetField("ProcessQueueTrigger", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.OutboundMessageQueue);
        // _working stays true while the trigger's pass is running.
        var working = typeof(DelayedTrigger).GetField("_working", BindingFlags.Instance | BindingFlags.NonPublic);

        program.OutboundMessageQueue.Enqueue(new AgentHeartbeat(null, "unsent"));

        // The pass ends at the failed send (after its 5 s wait); the message waits for the next pass.
        for (var i = 0; i < 600 && (bool)working.GetValue(trigger); i++)
            Thread.Sleep(100);
        Assert.False((bool)working.GetValue(trigger));
        // The queue holds one file more than before, so the unsent message was kept.
        Assert.Equal(queued + 1, Directory.GetFiles(outbound, "*.msg").Length);
    }

    /// <summary>The agent configured for a server on this machine at a port nothing listens on.</summary>
    internal static IAgentProgram Configure(RsaPrivateKey serverKey)
    {
        var program = ConfigTests.StartProgram();
        // Port 0 lets the system pick a free port, and stopping the listener at once leaves it
        // unused.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        port.Stop();
        var file = Path.GetTempFileName();
        new XElement("AgentConfig", new XElement("AgentId", AgentId), new XElement("ServerHostName", "localhost"),
            new XElement("ServerPort", ((IPEndPoint)port.LocalEndpoint).Port), new XElement("ServerPublicKey", serverKey.PublicKey.ToXml())).Save(file);
        program.ApplyConfigFile(file);
        // The settings are already stored, so the file is not needed afterwards.
        File.Delete(file);
        return program;
    }

    [Fact]
    public void OutboundKeepsItsOrderAcrossARestartAndDropsWhatWasSent()
    {
        var first = Bundle(AgentStartStopDetails.CreateStartEvent());
        var second = Bundle(new AgentHeartbeat(null, "hash"));
        var queue = new Outbound(_database);
        queue.Enqueue(first);
        queue.Enqueue(second);
        // Next hands out the bundle without removing it from the queue.
        Assert.Equal(first.MessageGuid, queue.Next().MessageGuid);

        // A restart before the answer: the bundle handed out is still queued.
        var restarted = new Outbound(_database);
        Assert.Equal(first.MessageGuid, restarted.Next().MessageGuid);
        Assert.Equal(second.MessageGuid, restarted.Next().MessageGuid);
        // Only the second bundle is still outstanding, so the first one is dropped as already
        // received.
        restarted.Reconcile(AgentId, new OutstandingMessages(new[] { second.MessageGuid }));
        Assert.Equal(second.MessageGuid, restarted.Next().MessageGuid);
        // An empty queue gives null.
        Assert.Null(restarted.Next());
        // The drop is stored on disk, so a third queue over the same folder is also empty.
        Assert.Null(new Outbound(_database).Next());
    }

    [Fact]
    public void InboundDropsWithdrawnServerMessagesAndOtherAgentsMessages()
    {
        // This server bundle is not in the outstanding list given to Reconcile, so it counts as
        // withdrawn.
        var withdrawn = Bundle(new AgentUninstallRequest(AgentId), outstanding: new OutstandingMessages(new Guid[0]));
        var kept = Bundle(new AgentUninstallAbort(), outstanding: new OutstandingMessages(new Guid[0]));
        // Without an outstanding list this is the agent's own bundle, and Reconcile keeps it.
        var local = Bundle(new AgentScanRequest(new ComputerScanId(1), new byte[] { 1 }));
        var queue = new Inbound(_database);
        // A bundle without data never comes out of Next and is dropped with the others.
        queue.Enqueue(new BundledMessage(Guid.NewGuid(), AgentId, "Empty", null, null, null));
        queue.Enqueue(withdrawn);
        queue.Enqueue(kept);
        queue.Enqueue(local);
        // This bundle has the same data but another agent's id, so it is dropped and its file
        // removed.
        queue.Enqueue(new BundledMessage(Guid.NewGuid(), Guid.NewGuid(), "Another agent's", local.Data, null, null));

        queue.Reconcile(AgentId, new OutstandingMessages(new[] { kept.MessageGuid }));

        var next = queue.Next();
        Assert.Equal(kept.MessageGuid, next.MessageGuid);
        // Finishing the first bundle removes it. The local bundle handed out next stays on disk
        // while it is in progress.
        queue.Finish(next);
        Assert.Equal(local.MessageGuid, queue.Next().MessageGuid);
        Assert.Null(queue.Next());
        // Only the bundle in progress is left: the other agent's is dropped.
        Assert.Single(Directory.GetFiles(_database.DatabaseFile.DirectoryName, "*.msg", SearchOption.AllDirectories));
    }

    [Fact]
    public void AServerBundleIsOpenedOnlyWithTheServerSignature()
    {
        ConfigTests.StartProgram();
        var factory = Program.Info.Resolve<IMessageFactory>();
        var server = RsaPrivateKey.Create();
        var signed = Bundle(new AgentUninstallAbort(), server);
        var forged = Bundle(new AgentUninstallAbort(), RsaPrivateKey.Create());
        // Both bundles get the same queue status, so only the signer differs between them.
        signed.Extended.StatusFromQueue = forged.Extended.StatusFromQueue = AgentStatus.Cloud;

        Assert.IsType<AgentUninstallAbort>(factory.CreateAgentMessage(signed, server.PublicKey));
        Assert.Throws<CryptographicException>(() => factory.CreateAgentMessage(forged, server.PublicKey));
        // The agent's own bundle (a request queued again after a restart) carries no signature.
        Assert.IsType<AgentUninstallAbort>(factory.CreateAgentMessage(Bundle(new AgentUninstallAbort()), server.PublicKey));
    }

    private sealed class Outbound : OutboundMessageQueue
    {
        public Outbound(IAgentDatabase database) : base(database, null, new NoLog()) { }

        public BundledMessage Next() => (BundledMessage)GetNextEnqueuedMessage(null);
    }

    private sealed class Inbound : InboundMessageQueue
    {
        public Inbound(IAgentDatabase database) : base(database, null, new NoLog()) { }

        /// <summary>
        /// The agent id is passed here, which is how bundles addressed to another agent are
        /// recognised.
        /// </summary>
        public BundledMessage Next() => (BundledMessage)GetNextEnqueuedMessage(AgentId);
    }

    private sealed class NoLog : IMessageQueueLog
    {
        public void Write(object queue, MessageQueueEventType eventType, IBundledMessage message) { }
    }

    /// <summary>
    /// This gives the queues only a folder. Connect throws, so any database access by the queues
    /// fails the test.
    /// </summary>
    private sealed class Folder : IAgentDatabase, ISqliteDatabaseConfig
    {
        /// <summary>
        /// The directory is not created here, which is why Dispose checks that it exists before
        /// deleting it.
        /// </summary>
        public FileInfo DatabaseFile { get; } = new FileInfo(Path.Combine(Path.GetTempPath(), "MessagingTests-" + Guid.NewGuid().ToString("N"), "Agent.db"));

        public ISqliteDatabaseConfig Config => this;

        public ISqliteConnection Connect() => throw new NotSupportedException();
    }
}
