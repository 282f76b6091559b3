/*
 * Supplies QA and debug-only behavior, chooses between internal and external server clients, and
 * tracks which one is in use. ClientFactory asks ClientStatus whether the agent is external. If
 * not, and the server host resolves, it retries internal connections for about ten seconds before
 * recording the failure and returning an external client. A recurring trigger, started whenever a
 * client is created, keeps probing the internal server and switches the status back once a
 * connection opens. ClientStatus keeps the current external error in memory and in database
 * settings, and reports Internal exactly when that error is empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.QA;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia;

/// <summary>
///     Used for QA Testing in Debug and QAMode
/// </summary>
internal class QAInfo {
    /// <summary>
    /// Reads the stored QA override and converts it to AgentStatus; null when it does not convert.
    /// </summary>
    private AgentStatus? StatusOverride => QAMode.Inventory.Agent.StatusOverride.AsEnum0<AgentStatus>();

    /// <summary>Will always be null in production builds</summary>
    public TimeSpan? QAHeartbeatInterval {
        get {
            if (AppInfo.IsQAMode)
                return TimeSpan.FromSeconds(30);

            return null;
        }
    }

    /// <summary>Will always be null in production builds</summary>
    public TimeSpan? OnStopTimeout {
        get {
            if (AppInfo.IsQAMode)
                return TimeSpan.FromSeconds(60);

            return null;
        }
    }

    /// <summary>
    /// Undoes machine-scope protection using the entropy produced by EncryptForUser; returns null
    /// outside debug and QA modes.
    /// </summary>
    public byte[] DecryptForUser(byte[] result, byte[] entropy) {
        if (AppInfo.IsDebugOrQAMode)
            return Encryption.UnprotectForMachine(result, entropy);

        return null;
    }

    /// <summary>
    /// The entropy returned here must be kept and passed to DecryptForUser; outside debug and QA
    /// modes both the result and the entropy are null.
    /// </summary>
    public byte[] EncryptForUser(byte[] result, out byte[] entropy) {
        if (AppInfo.IsDebugOrQAMode)
            return Encryption.ProtectForMachine(result, out entropy);

        entropy = null;

        return null;
    }

    public string GetExternalServerUrl() {
        if (QAMode.IsDebugSiteRunning("Agent"))
            return "http://localhost:5555/";

        return null;
    }

    /// <summary>
    /// In QA mode, stores the server's StatusOverride header as the local override. The value
    /// External throws an exception with the message QAMode, which CreateClient treats as a reason
    /// to go external without the retry wait.
    /// </summary>
    public void ReceiveStatusOverride(InternalClient client) {
        if (AppInfo.IsQAMode) {
            var result = client.GetHeader("StatusOverride");
            QAMode.Inventory.Agent.StatusOverride = result;

            if (result == "External")
                throw new Exception("QAMode");
        }
    }

    /// <summary>
    /// In QA mode, echoes a stored override back to the server as a header; nothing is sent when
    /// none is set.
    /// </summary>
    public void SendStatusOverride(InternalClient client) {
        if (AppInfo.IsQAMode) {
            var value = StatusOverride;

            if (value.HasValue)
                client.AddHeader("StatusOverride", value.AsString());
        }
    }
}

[UsedImplicitly]
internal class ClientFactory : IClientFactory {
    /// <summary>
    /// Resolved on demand, so AgentProgram and its database are not built until a client is first
    /// needed.
    /// </summary>
    private readonly OnDemand<IAgentProgram> _agentProgram;

    [NotNull]
    private readonly IAgentInstaller Installer;

    [NotNull]
    private readonly IMessageFactory MessageFactory;

    [NotNull]
    private readonly RecurringTrigger TryInternalServerTrigger;

    /// <summary>
    /// Time between internal-server probes; the constructor shortens it to 30 seconds in debug
    /// builds, which a readonly field allows.
    /// </summary>
    private readonly TimeSpan TryInternalServerInterval = TimeSpan.FromMinutes(2.5);

    internal ClientFactory([NotNull] OnDemand<IAgentProgram> agentProgram,
                           [NotNull] IClientStatus status,
                           [NotNull] IMessageFactory messageFactory,
                           [NotNull] IAgentInstaller installer) {
        _agentProgram = agentProgram;
        MessageFactory = messageFactory;
        Installer = installer;
        Status = status;

        if (AppInfo.IsDebug)
            TryInternalServerInterval = TimeSpan.FromSeconds(30);

        TryInternalServerTrigger = new RecurringTrigger(TryInternalServer, TryInternalServerInterval);
    }

    private static ITracer Tracer => Program.Info.Tracer;

    private IAgentProgram AgentProgram => _agentProgram.Value;

    [NotNull]
    public IClientStatus Status { get; }

    public IInternalClient CreateInternalClient() => new InternalClient(AgentProgram, MessageFactory, Installer);

    public IAgentClient CreateExternalClient() {
        TryInternalServerTrigger.Start();

        return new ExternalClient(AgentProgram);
    }

    /// <summary>
    /// Starts the probe trigger, then returns an external client if the status is already external
    /// or the server host resolves to no addresses. Otherwise it tries internal connections,
    /// sleeping 5 seconds after each failure while less than 10 seconds have passed. With instant
    /// failures, that means attempts at about 0, 5 and 10 seconds before the error is recorded and
    /// an external client returned.
    /// </summary>
    IAgentClient IClientFactory.CreateClient() {
        TryInternalServerTrigger.Start();

        if (Status.IsExternal)
            return CreateExternalClient();

        if (Runner.TargetNames.Lookup(AgentProgram.Server.HostName).AddressList.IsEmpty()) {
            return CreateExternalClient();
        }

        var waiter = Stopwatch.StartNew();

        while (true) {
            IInternalClient client = null;
            try {
                client = CreateInternalClient();
                client.Connect();

                return client;
            } catch (Exception ex) {
                // The failed client is disposed before retrying or falling back.
                client?.Dispose();
                if (ex.Message != "QAMode")
                    if (waiter.Elapsed.TotalSeconds < 10) {
                        Thread.Sleep(5000);
                        continue;
                    }

                Status.SetExternal(ex);
                return CreateExternalClient();
            }
        }
    }

    public override string ToString() => $@"{GetType().Name} {Status.IsInternal.ToString("Internal", "External")}";

    /// <summary>
    /// Stops its own trigger once the status is internal. Otherwise it opens a short-lived internal
    /// client: an Opened state clears the external error, and an exception is passed to
    /// SetExternal, which keeps any error already held.
    /// </summary>
    private void TryInternalServer() {
        try {
            if (Status.IsInternal) {
                TryInternalServerTrigger.Stop();
                return;
            }

            using var client = CreateInternalClient();
            client.Connect();

            if (client.State == System.ServiceModel.CommunicationState.Opened)
                Status.SetInternal();
        } catch (Exception ex) {
            Status.SetExternal(ex);
        }
    }
}

[UsedImplicitly]
internal class ClientStatus : IClientStatus {
    /// <summary>
    /// Loaded from the database on first read and then held in memory; an empty error means
    /// internal.
    /// </summary>
    private readonly OnDemand<Error> _externalError;

    private readonly OnDemand<IAgentDataManager> _database;

    [NotNull]
    private IAgentDataManager Database => _database.Value;

    public ClientStatus([NotNull] OnDemand<IAgentDataManager> database, ITargetDatabaseConfig config) {
        database.ThrowOnArgumentIsNull(nameof(database));

        // The status file sits in the same directory as the database file.
        CurrentAgentStatusFile = new FileInfo(Path.Combine(Assertion.NotNull(config.DatabaseFile.DirectoryName), "CurrentAgentStatus.txt"));

        _database = database;
        _externalError = new OnDemand<Error>(Database.ReadExternalError);
    }

    private static ITracer Tracer => Program.Info.Tracer;

    [NotNull]
    public FileInfo CurrentAgentStatusFile { get; }

    /// <summary>
    /// Acts only when an error is held: it clears the cached error and writes null to both
    /// settings.
    /// </summary>
    public void SetInternal() {
        if (ExternalError.IsNotEmpty) {
            _externalError.RefreshWith(Error.Empty);
            Database.WriteSetting("ExternalError", null);
            Database.WriteSetting("IsExternal", null);
        }
    }

    public Error ExternalError => _externalError;

    /// <summary>
    /// Records only the first failure: while an error is held, later exceptions are ignored until
    /// SetInternal clears it. The error is saved encoded as a string together with an IsExternal
    /// flag.
    /// </summary>
    public void SetExternal([NotNull] Exception ex) {
        ex.ThrowOnArgumentIsNull(nameof(ex));

        if (ExternalError.IsEmpty) {
            if (!AppInfo.IsDebug)
                // Do not tarnish the event log which could confuse an outage
                Log.Current.Info(ex, "Failed to connect to internal server, switching to External");

            _externalError.RefreshWith(Error.Create(ex));
            ZALVOTOInventory.DatabaseManager.Current.WriteSetting("ExternalError", ExternalError.EncodeAsString());
            ZALVOTOInventory.DatabaseManager.Current.WriteSetting("IsExternal", true.ToString());
        }
    }

    /// <summary>
    /// Only two results are possible: an empty error means Internal, and any error means External.
    /// </summary>
    public AgentStatus Status => ExternalError.IsEmpty ? AgentStatus.Internal : AgentStatus.External;

    public bool IsInternal => Status == AgentStatus.Internal;

    public bool IsExternal => Status == AgentStatus.External;
}
