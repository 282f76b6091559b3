/*
 * Chooses whether the agent talks to the internal server or an external client, and stores that
 * choice as a saved error: an empty IsExternalError means internal, and any stored error means
 * external. The static constructor reads the error from the database settings, writes the status
 * file, and starts probing the internal server if the mode is external. SetIsExternalError and
 * ClearIsExternalError switch between the two modes, and each one updates the settings and the
 * status file. A DelayedTrigger runs TryInternalServer again every 2.5 minutes (30 seconds in
 * debug) for as long as the mode stays external.
 */
using System.IO;
using System.Net.Security;
using System.Threading;
using System.Runtime.CompilerServices;

using QuabeNix.Diagnostics;
using QuabeNix.Threading;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System;
using QuabeNix.AllaLia;
using QuabeNix.ZALVOTOInventory.Target;
using QuabeNix.Runner;
using System.Diagnostics;

namespace QuabeNix.ZALVOTOInventory
{
    sealed class AgentClientConnection : IDisposable
    {
        [NotNull]
        static readonly DelayedTrigger TryInternalServerTrigger;
        static readonly TimeSpan TryInternalServerInterval = TimeSpan.FromMinutes(2.5);

        static ITracer Tracer => Program.Info.Tracer;

        /// <summary>
        /// The order of these steps matters. IsExternalError must be loaded before the status file
        /// is written and before IsExternal is read. The interval must be set before the trigger is
        /// built, because the trigger is given that interval value.
        /// </summary>
        static AgentClientConnection()
        {
            IsExternalError = Error.Create(DatabaseManager.Current.ReadSetting("IsExternalError"));
            CurrentAgentStatusFile = new FileInfo(Path.Combine(DatabaseManager.Current.DirectoryName, "CurrentAgentStatus.txt"));
            SetCurrentAgentStatus(IsExternalError.IsEmpty ? QuabeNix.Agent.AgentStatus.Connected : QuabeNix.Agent.AgentStatus.Failed);
            if (AppInfo.IsDebug) TryInternalServerInterval = TimeSpan.FromSeconds(30);
            TryInternalServerTrigger = new DelayedTrigger(TryInternalServer, TryInternalServerInterval);
            if (IsExternal) TryInternalServer();
        }

        readonly IAgentClient Client;

        /// <summary>
        /// Probes the internal server. If the connection opens, the error is cleared, so later
        /// connections are internal again. A failure is recorded. The finally block re-arms the
        /// trigger while the mode is still external, so probing repeats until it succeeds.
        /// </summary>
        private static void TryInternalServer()
        {
            try
            {
                if (IsInternal) return;
                using var client = new InternalClient();
                if (client.State == CommunicationState.Opened) ClearIsExternalError();
            }
            catch (Exception ex)
            {
                SetIsExternalError(ex);
            }
            finally
            {
                if (IsExternal) TryInternalServerTrigger.Start();
            }
        }

        public override string ToString() => $"{GetType().Name} {(IsInternal ? "Internal" : "External")}";

        /// <summary>
        /// An external mode uses ExternalClient at once. Otherwise the code first checks that the
        /// configured host resolves, then tries InternalClient, retrying for about ten seconds
        /// before falling back to external.
        /// </summary>
        public AgentClientConnection()
        {
            using (Tracer.Start(this))
            {
                if (IsExternal) Client = new ExternalClient();
                else
                {
                    if (TargetNames.Lookup(Program.Config.ServerHostName).AddressList.IsEmpty())
                    {
                        SetIsExternalError(new Exception($"Internal host {Program.Config.ServerHostName} not found"));
                        Client = new ExternalClient();
                    }
                    else
                    {
                        var timer = Stopwatch.StartNew();
                        // Suppose each attempt fails instantly. Attempts run at about 0 s and 5 s,
                        // each followed by a 5-second sleep. The attempt at about 10 s sees
                        // Elapsed ≥ 10, so it logs the error and switches to external.
                        while (true)
                        {
                            try
                            {
                                Client = new InternalClient();
                                break;
                            }
                            catch (Exception ex)
                            {
                                // An exception whose message is "QAMode" skips both the retries
                                // and the debug logging, and switches to external right away.
                                if (ex.Message != "QAMode")
                                {
                                    var retry = timer.Elapsed.TotalSeconds < 10;
                                    if (retry)
                                    {
                                        System.Threading.Thread.Sleep(5000);
                                        continue;
                                    }

                                    Log.Current.Debug(ex);
                                    Tracer.Verbose(ex);
                                }

                                SetIsExternalError(ex);
                                Client = new ExternalClient();
                                break;
                            }
                        }
                    }
                }
            }
        }

        public static bool IsExternal => !IsInternal;
        public static Error IsExternalError { get; private set; }
        public static bool IsInternal => IsExternalError.IsEmpty;

        public void Dispose()
        {
            Client.Dispose();
        }

        public IAgentMessage SendMessage(IAgentMessage message)
        {
            using (Tracer.Start(this, message))
            {
                return Client.SendMessage(message);
            }
        }

        /// <summary>
        /// Only InternalClient can report scan steps. With an external client this returns false,
        /// and nothing is sent.
        /// </summary>
        public bool SendScanStep(ComputerScanId scanId, string step)
        {
            if (Client is InternalClient internalClient)
            {
                return internalClient.SendScanStep(scanId, step);
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no error is stored. Otherwise it empties both the IsExternalError and
        /// IsExternal settings so the internal mode persists across restarts.
        /// </summary>
        static void ClearIsExternalError()
        {
            if (IsExternalError.IsNotEmpty)
            {
                IsExternalError = Error.Empty;
                DatabaseManager.Current.WriteSetting("IsExternalError", "");
                DatabaseManager.Current.WriteSetting("IsExternal", "");
                SetCurrentAgentStatus(QuabeNix.Agent.AgentStatus.Connected);
            }
        }

        /// <summary>
        /// A failure to write the file is only logged as a warning. This keeps a status update from
        /// aborting a mode switch or the static constructor.
        /// </summary>
        static void SetCurrentAgentStatus(QuabeNix.Agent.AgentStatus status)
        {
            try
            {
                FileSystem.WriteAllText(CurrentAgentStatusFile, status.ToString());
            }
            catch (Exception ex)
            {
                Log.Current.Warning(ex);
            }
        }

        public static FileInfo CurrentAgentStatusFile { get; }

        /// <summary>
        /// Every call re-arms the probe trigger. Logging, persisting and the status change happen
        /// only on the first switch, so the first recorded error is kept and later errors do not
        /// overwrite it.
        /// </summary>
        static void SetIsExternalError([NotNull]Exception ex)
        {
            TryInternalServerTrigger.Start();
            if (IsExternalError.IsEmpty)
            {
                if (AppInfo.IsNotDebug)
                {
                    Log.Current.Info(ex, $"Failed to connect to internal server, switching to External");
                    Tracer.Warning(ex);
                }
                IsExternalError = Error.Create(ex);
                DatabaseManager.Current.WriteSetting("IsExternalError", IsExternalError.EncodeAsString());
                DatabaseManager.Current.WriteSetting("IsExternal", true.ToString());
                SetCurrentAgentStatus(QuabeNix.Agent.AgentStatus.Failed);
            }
        }
    }
}
