/*
 * Runs as a timed service thread that builds an agent heartbeat and puts it on the outbound
 * message queue. Each run rereads the heartbeat interval from the agent database and applies at
 * most one pending *.Config.xml file by handing it to a new agent process. It then deletes stale
 * files from the shared data folder and sends the heartbeat, with a scan result only when a full
 * interval has passed since the previous run. Failures are logged, and repeats of the same
 * exception type drop to debug level.
 */
namespace QuabeNix.AllaLia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Deploy;
    using Diagnostics;
    using Service;
    using Threading.Tasks;

    internal class AgentHeartbeatThread : ServiceThread, IAgentHeartbeatThread
    {
        [NotNull]
        private readonly IAgentProgram AgentProgram;

        [NotNull]
        private readonly IClientFactory ClientFactory;

        [NotNull]
        private readonly IAgentDataManager Database;

        /// <summary>
        /// Holds the last exception logged as a warning. Only its type is compared, so a repeat of
        /// the same type is logged at debug level.
        /// </summary>
        private Exception _lastException;

        private DateTime _lastExecution;

        [NotNull]
        private readonly IMessageFactory MessageFactory;

        [NotNull]
        private readonly IAgentOutboundMessageQueue OutboundMessageQueue;

        [NotNull]
        private readonly IAgentScanner Scanner;

        private static readonly TimeSpan SkipHeartbeatScanIntervalMinimum = TimeSpan.FromSeconds(30);

        public AgentHeartbeatThread([NotNull] IAgentProgram agentProgram,
                                    [NotNull] IAgentDataManager database,
                                    [NotNull] IAgentOutboundMessageQueue outboundMessageQueue,
                                    [NotNull] IClientFactory clientFactory,
                                    [NotNull] IAgentScanner scanner,
                                    [NotNull] IMessageFactory messageFactory) : base(Timeout.InfiniteTimeSpan)
        {
            AgentProgram = agentProgram;
            OutboundMessageQueue = outboundMessageQueue;
            ClientFactory = clientFactory;
            Scanner = scanner;
            MessageFactory = messageFactory;
            Database = database;
            // The infinite interval given to the base constructor is replaced here by the stored
            // heartbeat interval. Execute rereads it on every run, so a changed setting applies
            // from the next cycle.
            Interval = Database.AgentHeartbeatInterval;
            RunImmediately();
        }

        void IAgentHeartbeatThread.RunImmediately()
        {
            RunImmediately();
        }

        private void ApplyConfigFiles()
        {
            try
            {
                foreach (var configFile in GetConfigFiles())
                {
                    // Any existing .bak copy is removed first so the rename below has a free
                    // target. Its read-only flag is cleared so the delete can go through.
                    var retryFile = new FileInfo(configFile.FullName + ".bak");
                    if (retryFile.Exists)
                    {
                        FileSystem.ClearReadonly(retryFile);
                        FileSystem.TryDelete(retryFile);
                    }

                    FileSystem.ClearReadonly(configFile);
                    // The config file is renamed to .bak and passed with -config to a new process
                    // of the agent's own executable, which Main handles in its config mode. The
                    // Exists check skips the launch if the rename did not produce the file.
                    configFile.MoveTo(retryFile.FullName);
                    retryFile.Refresh();
                    if (retryFile.Exists)
                    {
                        Process.Start(AppInfo.Entry.AssemblyFileName, "-config " + retryFile.FullName.SurroundWithQuotes());
                    }
                    // Files left over are picked up on later heartbeats. Program data folder files
                    // go first, since GetConfigFiles lists that folder before the assembly folder.
                    return; //// Only one config file per heartbeat
                }
            }
            catch (Exception ex)
            {
                Log.Current.Warning(ex);
            }
        }

        private void CleanupDataDirectory()
        {
            var folder = new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder);
            // Only top-level files are checked, and any last written more than 24 hours ago is
            // deleted. For example, a file written 25 hours ago is removed and one written 23
            // hours ago stays.
            foreach (var file in folder.GetFiles())
            {
                if (file.LastWriteTime.Elapsed().TotalHours > 24)
                {
                    file.TryDelete();
                }
            }
        }

        protected override void Execute()
        {
            // This is computed before _lastExecution is updated below. After the update the
            // elapsed time would be near zero, and the scan would always be skipped. A run that
            // comes sooner than one interval after the previous one still sends a heartbeat, but
            // with no scan.
            var skipHeartbeatScan = _lastExecution.Elapsed() < Interval;

            AgentScanResponse Scan()
            {
                if (!skipHeartbeatScan)
                {
                    try
                    {
                        return Scanner.RunHeartbeatScan(StoppingToken);
                    }
                    catch (Exception scanEx)
                    {
                        // A failed scan is wrapped in a response rather than thrown, so the
                        // heartbeat is still sent and carries the error.
                        return new AgentScanResponse(scanEx);
                    }
                }

                return null;
            }

            _lastExecution = DateTime.Now;
            Interval = Database.AgentHeartbeatInterval;
            ApplyConfigFiles();
            try
            {
                CleanupDataDirectory();
                var heartbeat = new AgentHeartbeat(Scan(), DeployRunner.LocalProgramFilesHash);
                OutboundMessageQueue.Enqueue(heartbeat);
            }
            catch (Exception ex)
            {
                ex = ex.StripWrapperExceptions();
                // _lastException is not cleared after a successful run. The same exception type
                // showing up again later therefore still goes to debug level.
                if (ex.GetType() != _lastException?.GetType())
                {
                    _lastException = ex;
                    Log.Current.Warning(ex);
                }
                else
                {
                    Log.Current.Debug(ex);
                }
            }
        }

        private IEnumerable<FileInfo> GetConfigFiles()
        {
            var programDataFolder = new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder);
            var assemblyFolder = new DirectoryInfo(AppInfo.Entry.AssemblyDirectory);

            // Both searches are non-recursive.
            return programDataFolder.GetFiles("*.Config.xml").Concat(assemblyFolder.GetFiles("*.Config.xml"));
        }

        public override string ToString() => $"{GetType().Name} Interval: {Interval}";
    }
}
