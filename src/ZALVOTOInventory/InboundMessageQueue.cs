using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.ZALVOTOInventory.Deploy;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using System;
using System.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Keeps scan requests in the PendingScans table so they survive restarts, and runs them one at
    /// a time from a DelayedTrigger. Deploy and uninstall requests are handled directly and are not
    /// queued.
    /// </summary>
    internal sealed class InboundMessageQueue
    {
        private const string LastDeployMessageIdSettingName = "LastDeployMessageId";

        private readonly DelayedTrigger PendingScanTrigger;
        /// <summary>
        /// Used only by ToString. It is refreshed after every insert or delete.
        /// </summary>
        private int _pendingScanCount;

        internal string GetLastDeployMessageId() => DatabaseManager.Current.ReadSetting(LastDeployMessageIdSettingName);
        internal void SetLastDeployMessageId(string messageId) => DatabaseManager.Current.WriteSetting(LastDeployMessageIdSettingName, messageId);

        public InboundMessageQueue()
        {
            PendingScanTrigger = new DelayedTrigger(ProcessPendingScans);
        }

        public override string ToString() => $"{nameof(InboundMessageQueue)} PendingScans: {_pendingScanCount}";

        private static ITracer Tracer => Program.Info.Tracer;

        private void DeleteOldScans(SqliteConnection db)
        {
            // Rows older than 30 days are dropped at startup and before every dequeue, so a stale
            // scan is never run.
            db.Execute("delete from PendingScans where Created < datetime('now', '-30 days')");
            UpdateCount(db);
        }

        public void Initialize()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                DeleteOldScans(db);
                PendingScanTrigger.Start();
            }
        }

        private void StartScan(AgentScanRequest request)
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                var data = new Streamer().Serialize(request);
                // The current trace activity is stored with the row so processing can continue the
                // same trace later. It is null when no activity is running.
                db.Insert("PendingScans", "Created, Data, Activity",
                    new object[] { DateTime.UtcNow, data, Tracer.CurrentActivity?.Serialize() });
                UpdateCount(db);
            }
            // The trigger starts only after the row is inserted and the connection is closed, so
            // the processor can see the new row.
            PendingScanTrigger.Start();
        }

        private void UpdateCount(SqliteConnection db) => _pendingScanCount = db.QueryInt("select count(*) from PendingScans");

        public void ProcessMessage(IAgentMessage message)
        {
            // Null messages are ignored. Each message runs on its own pool task, so several can
            // run at once and the caller never sees their exceptions.
            if (message != null)
                Tasks.FireAndForget(Task.Run(() =>
                {
                    Tracer.Info("Inbound Message", message);
                    switch (message)
                    {
                        case AgentScanRequest scanRequest:
                            StartScan(scanRequest);
                            break;
                        case DeployWithAgentRequest deployRequest:
                            var runner = new DeployRunner();
                            if (deployRequest.DeployFiles != null)
                            {
                                runner.UpdateRunnerProgramFiles(deployRequest.DeployFiles);
                            }
                            // The message id is recorded before Run, so it is stored even when the
                            // deploy fails.
                            SetLastDeployMessageId(message.MessageId);
                            runner.Run(deployRequest);
                            break;
                        case AgentUninstallRequest uninstallRequest:
                            Program.UninstallAgent(uninstallRequest);
                            break;
                    }
                }));
        }

        private void ProcessPendingScans()
        {
            using (Tracer.Start(this))
                while (true)
                {
                    using (var db = DatabaseManager.Current.Connect())
                    {
                        DeleteOldScans(db);
                        var row = db.QueryOne("select * from PendingScans order by PendingScanId limit 1");
                        if (row == null)
                            break;

                        // Rows without a stored activity continue from an empty one.
                        var activity = row["Activity"] as byte[] ?? QuabeNix.EmptyArray<byte>.Instance;
                        using (Tracer.Continue(this, activity))
                        {
                            // The row is deleted before the scan runs, so a scan that throws or
                            // never finishes is not retried.
                            db.Execute("delete from PendingScans where PendingScanId = @0", row[0]);
                            UpdateCount(db);

                            // row[0] and row[2] rely on the table's column order: the id first and
                            // Data third.
                            var body = (byte[])row[2];
                            var request = new Streamer().Deserialize<AgentScanRequest>(body);
                            // A request without data is dropped; its row is already gone.
                            if (request.Data == null)
                                continue;

                            using (var client = new AgentClientConnection())
                            {
                                try
                                {
                                    Scanner.RunScan(request, client);
                                }
                                catch (Exception ex)
                                {
                                    // A failed scan is only logged, so the loop goes on to the
                                    // next row.
                                    Log.Current.Debug(ex);
                                }
                            }
                        }
                    }
                }
        }
    }
}
