/*
 * Runs deploy requests one after another: Start queues them, RunDeployments records the deployment
 * id, refreshes the local program files, then runs a Deployment. A Deployment loads the service
 * executable into an AppDomain session, sends it the request data and blocks until a
 * pending-request file disappears or the session closes, forwarding session responses to the
 * outbound queue. A file watcher resets the cached hash of the program folder on changes, and the
 * fresh hash is sent in a heartbeat after each file update. Failures are answered with a
 * serialized ProtocolError response, and a leftover pending file can be turned back into an
 * inbound request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using QuabeNix.Agent;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.ZALVOTOInventory.Utility;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia.Deploy
{
    [UsedImplicitly]
    internal class DeployRunner : IDeployRunner
    {
        /// <summary>
        /// Normally the "Deploy" folder under the product's common app data folder; in a debug
        /// build with a debugger attached and a debug branch configured, the sibling service
        /// executable's own folder.
        /// </summary>
        [NotNull]
        static readonly DirectoryInfo LocalProgramFilesFolder;

        /// <summary>
        /// The executable that CreateSession loads into the AppDomain session; it is resolved after
        /// the debug override so it points into the chosen folder.
        /// </summary>
        [NotNull]
        static readonly FileInfo AssemblyFile;

        /// <summary>
        /// Hash over the program folder, computed on first read and reset by the watcher and after
        /// each file update so the next read recomputes it.
        /// </summary>
        [NotNull]
        static readonly OnDemand<string> _localProgramFilesHash;

        /// <summary>
        /// Resolved lazily, so Database and both queues are only reached when first used.
        /// </summary>
        [NotNull]
        readonly OnDemand<IAgentProgram> AgentProgram;

        [NotNull]
        readonly BatchProcessingQueue<(IBundledMessage Message, DeployWithAgentRequest Request)> DeploymentQueue;

        /// <summary>
        /// Its existence marks a deployment in progress: its path is handed to the session,
        /// WatchStatus treats its deletion as completion, and EnqueuePendingDeployWithAgentRequest
        /// replays any content left behind.
        /// </summary>
        [NotNull]
        static readonly FileInfo PendingDeployWithAgentRequestFile;

        static DeployRunner()
        {
            PendingDeployWithAgentRequestFile = new FileInfo(System.IO.Path.Combine(QuabeNix.AppInfo.Entry.ProductCommonAppDataFolder, "DeployWithAgentRequest.db"));
            LocalProgramFilesFolder = new DirectoryInfo(System.IO.Path.Combine(QuabeNix.AppInfo.Entry.ProductCommonAppDataFolder, "Deploy"));

            // The override needs both conditions, so a debug build without a debugger still uses
            // the app data folder.
            if(AppInfo.IsDebug && Debugger.IsAttached)
            {
                var config = new ZALVOTOSiblingDebugConfiguration(Program.Info.Sibling);
                if(config.UseDebugBranch && config.ServiceExecutable?.Exists == true)
                {
                    LocalProgramFilesFolder = config.ServiceExecutable.AssertNotNull().Directory.AssertNotNull();
                }
            }

            AssemblyFile = FileSystem.GetFileInfo(LocalProgramFilesFolder, Program.Info.Sibling.ServiceExecutableFileName);
            _localProgramFilesHash = new OnDemand<string>(() => new DeployRunnerProgramFiles(LocalProgramFilesFolder, null, null).Hash);

            // The folder must exist before the watcher is created, since FileSystemWatcher rejects
            // a missing directory.
            LocalProgramFilesFolder.Create();
            var watcher = new FileSystemWatcher(LocalProgramFilesFolder.FullName);
            watcher.Changed += (sender, e) => { _localProgramFilesHash.Reset(); };
            watcher.Deleted += (sender, e) => { _localProgramFilesHash.Reset(); };
            watcher.Created += (sender, e) => { _localProgramFilesHash.Reset(); };
            watcher.EnableRaisingEvents = true;
        }

        DeployRunner([NotNull] OnDemand<IAgentProgram> agentProgram, [NotNull] IClientFactory factory)
        {
            AgentProgram = agentProgram;
            Factory = factory;
            // Each batch the queue collects is handed to RunDeployments.
            DeploymentQueue = new BatchProcessingQueue<(IBundledMessage, DeployWithAgentRequest)>(RunDeployments);
        }

        [NotNull]
        IAgentDataManager Database => AgentProgram.Value.Database;

        [NotNull]
        IClientFactory Factory { get; }

        [NotNull]
        IAgentInboundMessageQueue InboundMessageQueue => AgentProgram.Value.InboundMessageQueue;

        /// <summary>
        /// Reading this triggers the hash computation if the cached value was reset.
        /// </summary>
        [NotNull]
        public static string LocalProgramFilesHash => _localProgramFilesHash;

        [NotNull]
        IAgentOutboundMessageQueue OutboundMessageQueue => AgentProgram.Value.OutboundMessageQueue;

        static ITracer Tracer => Program.Info.Tracer;

        /// <summary>
        /// The file is deleted before the request is enqueued, so the same request is not replayed
        /// twice; errors are only logged.
        /// </summary>
        public void EnqueuePendingDeployWithAgentRequest()
        {
            try
            {
                if(PendingDeployWithAgentRequestFile.Exists)
                {
                    var data = FileSystem.ReadAllBytes(PendingDeployWithAgentRequestFile);
                    FileSystem.TryDelete(PendingDeployWithAgentRequestFile);
                    // The request takes the last stored deployment id, since the file holds only
                    // the raw data.
                    var request = new DeployWithAgentRequest(data, Database.GetLastDeployRunnerId(), null);
                    InboundMessageQueue.Enqueue(request);
                }
            }
            catch(Exception e)
            {
                Log.Current.Error(e);
            }
        }

        public void Start([NotNull] IBundledMessage message, [NotNull] DeployWithAgentRequest request)
        {
            DeploymentQueue.Enqueue((message, request));
        }

        /// <summary>
        /// Items run in order, and each Deployment.Run blocks until its deployment ends, so the
        /// next item waits for it. The catch here handles failures in storing the id, updating
        /// files or creating the session, which happen before Deployment.Run's own handler; Finish
        /// runs for every item, also after Fail.
        /// </summary>
        void RunDeployments([NotNull] IReadOnlyList<(IBundledMessage Message, DeployWithAgentRequest Request)> batch)
        {
            foreach(var current in batch)
            {
                var message = current.Message;
                var request = current.Request;
                try
                {
                    // Stored first, so any failure response built below carries this deployment's
                    // id.
                    Database.SetLastDeployRunnerId(request.DeploymentId);
                    UpdateRunnerProgramFiles(request.DeployFiles);

                    var session = new Deployment(this, message, request);
                    session.Run();
                }
                catch(Exception error)
                {
                    InboundMessageQueue.Fail(message, error);

                    var protocolError = new ProtocolError(error);
                    var bytes = new Streamer().Serialize(protocolError);
                    var response = new DeployWithAgentResponse(bytes, Database.GetLastDeployRunnerId());
                    OutboundMessageQueue.Enqueue(response);
                }
                finally
                {
                    InboundMessageQueue.Finish(message);
                }
            }
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// A null set means nothing to update. An empty set triggers a download: the server returns
        /// a cab URL, existing top-level files are deleted and the cab is extracted into the
        /// folder. Otherwise each entry's key is a relative path and its value gzip data, written
        /// in place. Any error is logged and rethrown, so RunDeployments answers it with a
        /// ProtocolError.
        /// </summary>
        public void UpdateRunnerProgramFiles([CanBeNull] DeployRunnerProgramFiles files)
        {
            if(files == null) return;
            try
            {
                LocalProgramFilesFolder.Create();

                //if files is empty download the files from the server
                if(files.Files.IsEmpty())
                {
                    var address = Program.QA.GetExternalServerUrl() ?? "https://agentapi.example/";
                    // The base address is concatenated directly, so it needs a trailing slash, as
                    // the fallback has.
                    address = $"{address}deployfiles?version={files.DeployVersion}";

                    using(var client = new WebClient())
                    {
                        var url = client.DownloadString(address);
                        // An empty reply leaves the existing files untouched.
                        if(url.IsNotEmpty())
                        {
                            // Only top-level files are removed; a file that cannot be deleted is
                            // logged and extraction proceeds anyway.
                            foreach(var file in LocalProgramFilesFolder.GetFiles())
                            {
                                var deleted = FileSystem.TryDelete(file);
                                if(deleted == false)
                                {
                                    Log.Current.Warning(CommonEventIds.Debug.DeployRunnerFiles, "UpdateRunnerProgramFiles - Could not delete file: '" + file.FullName + "'");
                                }
                            }

                            // The temp file is disposed after extraction.
                            using(var temp = TempFolder.User.Process.GetTempFileName(true))
                            {
                                client.DownloadFile(url, temp.FullName);
                                Data.Compression.DecompressAllFilesFromCab(temp.FullName, LocalProgramFilesFolder.FullName);
                            }
                        }
                        else
                        {
                            Log.Current.Debug(CommonEventIds.Debug.DeployRunnerFiles, "UpdateRunnerProgramFiles - url to download Deploy Service not provided");
                        }
                    }

                }
                else
                {
                    // The trailing separator makes the prefix test exact: with base
                    // "C:\Data\Deploy\", a key resolving to "C:\Data\DeployX\a.dll" is rejected
                    // rather than matching "C:\Data\Deploy".
                    var baseFolder = System.IO.Path.GetFullPath(LocalProgramFilesFolder.FullName)
                        .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

                    foreach(var f in files.Files)
                    {
                        // Decompression happens outside the inner try, so its errors are not
                        // tagged with the file key.
                        var data = Data.Compression.DecompressFromGzip(f.Value);
                        try
                        {
                            var target = System.IO.Path.GetFullPath(System.IO.Path.Combine(LocalProgramFilesFolder.FullName, f.Key));
                            // A key such as "..\x.dll" resolves to the parent folder, fails this
                            // test and is skipped with a warning.
                            if(target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase) == false)
                            {
                                Log.Current.Warning(CommonEventIds.Debug.DeployRunnerFiles, "UpdateRunnerProgramFiles - File name outside of program files folder: '" + f.Key + "'");
                                continue;
                            }

                            File.WriteAllBytes(target, data.AsArray());
                        }
                        catch(Exception error)
                        {
                            // Tags the exception with the failing key before rethrowing.
                            error.Data["File"] = f.Key;
                            throw;
                        }
                    }
                }

                // Reset here too, so the heartbeat reads a fresh hash even if watcher events have
                // not arrived yet.
                _localProgramFilesHash.Reset();
                OutboundMessageQueue.Enqueue(new AgentHeartbeat(null, LocalProgramFilesHash));
                Log.Current.Debug(CommonEventIds.Debug.DeployRunnerFiles, "DeployRunner.DeployRunnerProgramFiles=" + LocalProgramFilesHash);
            }
            catch(Exception error)
            {
                Log.Current.Error(error);
                throw;
            }
        }

        /// <summary>
        /// One request's run inside an AppDomain session, with a recurring status check that
        /// decides when it has finished.
        /// </summary>
        sealed class Deployment
        {
            static readonly TimeSpan SendResponseInterval = TimeSpan.FromSeconds(15);
            /// <summary>
            /// The status check polls every 5 seconds; responses are sent at most every 15 seconds.
            /// </summary>
            static readonly TimeSpan StatusWatcherInterval = TimeSpan.FromSeconds(5);

            [NotNull]
            readonly DeployWithAgentRequest Request;

            [NotNull]
            readonly IBundledMessage Message;

            [NotNull]
            readonly DeployRunner Runner;

            [NotNull]
            readonly AppDomainIntegration.ISession Session;

            [NotNull]
            readonly RecurringTrigger StatusWatcherTrigger;

            /// <summary>
            /// Run waits on this; WatchStatus sets it once the deployment is complete.
            /// </summary>
            [NotNull]
            readonly ManualResetEventSlim Finished = new ManualResetEventSlim();

            /// <summary>
            /// Only the newest session response is kept; each handler call overwrites it and
            /// WatchStatus takes it out atomically.
            /// </summary>
            [CanBeNull]
            volatile DeployWithAgentResponse _lastResponseMessage;

            DateTime _lastResponseMessageSent;
            /// <summary>
            /// Becomes true once the pending file has been seen, which starts the completion check.
            /// </summary>
            bool _pendingDeployWithAgentRequestFileCreated;

            public Deployment([NotNull] DeployRunner runner, [NotNull] IBundledMessage message, [NotNull] DeployWithAgentRequest request)
            {
                ContractPreconditions.ThrowOnArgumentIsNull(message, nameof(message));
                Message = message;
                Runner = runner;
                Request = request;
                // The session is created here, so a failure surfaces in RunDeployments' catch
                // before Run starts.
                Session = CreateSession();
                StatusWatcherTrigger = new RecurringTrigger(WatchStatus, StatusWatcherInterval);
            }

            [NotNull]
            AppDomainIntegration.ISession CreateSession()
            {
                try
                {
                    // The cast requires the current database manager to be a
                    // SqliteDatabaseManager.
                    var arguments = new Dictionary<string, object>
                    {
                        {"PendingDeployWithAgentRequestFile", PendingDeployWithAgentRequestFile.FullName},
                        {"AgentDatabaseFolder", DatabaseManager.Current.DirectoryName},
                        {"AgentDatabaseFile", ((SqliteDatabaseManager)DatabaseManager.Current).FileName},
                        {"CurrentAgentStatusFile", Runner.Factory.Status.CurrentAgentStatusFile.FullName},
                    };
                    return AppDomainIntegration.CreateRequestSession(AssemblyFile, MessageHandler, arguments);
                }
                catch(Exception e)
                {
                    // Lists the folder's files in the exception data and log, to show what the
                    // session failed to load.
                    var existingFileList = string.Join(Environment.NewLine, LocalProgramFilesFolder.GetFiles().Select(item => item.FullName));
                    e.Data["Existing Files"] = existingFileList;
                    Log.Current.Error(e, existingFileList);
                    throw;
                }
            }

            /// <summary>
            /// Called by the session: a TransferMap is forwarded as JSON to a fresh internal client
            /// and its JSON reply is parsed and returned; any other transfer is gzipped if not
            /// already and stored as the latest response, returning TransferNull.
            /// </summary>
            [NotNull]
            Transfer MessageHandler([NotNull] Transfer data)
            {
                if(data is TransferMap)
                {
                    //Run as internal service and respond
                    using(var client = Runner.Factory.CreateInternalClient())
                    {
                        return TransferFormat.Json.ParseOrDefault(client.ExecuteIntegration(data.AsJson));
                    }
                }

                var bytes = data.BinaryValue.AsArray();
                // Skips compression for data already in gzip form, avoiding double compression.
                if(Data.Compression.IsGzipBytes(bytes) == false)
                {
                    bytes = Data.Compression.CompressToGzip(bytes);
                }

                _lastResponseMessage = new DeployWithAgentResponse(bytes, Runner.Database.GetLastDeployRunnerId());

                return new TransferNull();
            }

            /// <summary>
            /// Opens the session, sends the request, starts the status check and blocks; the
            /// finally stops the check and closes the session, which WatchStatus may already have
            /// closed.
            /// </summary>
            public void Run()
            {
                try
                {
                    Session.Open();
                    Session.SendMessage(new TransferBinary(Request.Data));

                    // The status check starts only after the request has been sent.
                    StatusWatcherTrigger.Start();

                    //this will block the thread for DeployRunner until the pending file is deleted
                    // or the AppDomain session is closed
                    Finished.Wait();
                }
                catch(Exception error)
                {
                    Runner.InboundMessageQueue.Fail(Message, error);
                    var protocolError = new ProtocolError(error);
                    var bytes = new Streamer().Serialize(protocolError);
                    var response = new DeployWithAgentResponse(bytes, Runner.Database.GetLastDeployRunnerId());
                    Runner.OutboundMessageQueue.Enqueue(response);
                }
                finally
                {
                    StatusWatcherTrigger.Stop();
                    Session.Close();
                }
            }

            /// <summary>
            /// Two phases: first it waits until the pending file exists, unless the session has
            /// closed; then it treats a missing file or closed session as completion, sends the
            /// latest response, stops itself and releases Run. For example, the file appears on the
            /// second tick, and on a later tick it is gone: the last response is sent and Finished
            /// is set.
            /// </summary>
            void WatchStatus()
            {
                try
                {
                    // FileInfo caches Exists, so it must be refreshed each tick.
                    DeployRunner.PendingDeployWithAgentRequestFile.Refresh();

                    // Wait until the PendingDeployWithAgentRequestFile has been created before checking whether it was deleted,
                    // unless the session has closed
                    if(_pendingDeployWithAgentRequestFileCreated == false && Session.IsClosed == false)
                    {
                        _pendingDeployWithAgentRequestFileCreated = DeployRunner.PendingDeployWithAgentRequestFile.Exists;
                        return;
                    }

                    var deploymentComplete = DeployRunner.PendingDeployWithAgentRequestFile.Exists == false || Session.IsClosed;

                    // Send the last DeployWithAgentResponse from the AppDomain at most every 15 seconds during deployment or when the deployment ends
                    if(deploymentComplete || _lastResponseMessageSent.Elapsed() > SendResponseInterval)
                    {
                        // Taking and clearing in one step ensures a response is sent once and a
                        // newer one stored meanwhile is kept for later.
                        var response = Interlocked.Exchange(ref _lastResponseMessage, null);
                        if(response != null)
                        {
                            _lastResponseMessageSent = DateTime.Now;
                            Runner.OutboundMessageQueue.Enqueue(response);
                        }
                    }

                    // If the PendingDeployWithAgentRequestFile is deleted by the monitored appDomain, the appDomain
                    // should now be shutting down, so stop watching the status and close the managed session
                    if(deploymentComplete)
                    {
                        StatusWatcherTrigger.Stop();
                        Session.Close();

                        //signal the DeployRunner that this deployment is finished
                        Finished.Set();
                    }
                }
                catch(Exception e)
                {
                    // Errors only log a warning; the trigger keeps running and Finished is not set
                    // on this tick.
                    Log.Current.Warning(e);
                }
            }
        }
    }
}
