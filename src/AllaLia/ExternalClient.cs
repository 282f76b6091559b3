/*
 * Submits bundled messages over the external connection and acts on the headers of the response.
 * Each request carries the server public key, this agent's ID and a flag that download URLs are
 * accepted. The heartbeat interval from the response is saved to the agent database. A download
 * URL makes the client download, check and silently start a new agent installer before it returns.
 * The returned bundle is marked with Cloud status, a SerializationException yields null, and other
 * exceptions are rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using QuabeNix.Agent;
using QuabeNix.Cloud;
using QuabeNix.AllaLia.Protocol;
using QuabeNix.Protocol;

namespace QuabeNix.AllaLia
{
    internal class ExternalClient : ExternalClientConnection, IExternalClient
    {
        /// <summary>
        /// Resolved once for the type and shared by all instances, then used to prepare each
        /// WebClient before a download.
        /// </summary>
        private static readonly IPublicZALVOTOCloud PublicZALVOTOCloud = Program.Info.Resolve<IPublicZALVOTOCloud>();

        [NotNull]
        private readonly IAgentProgram AgentProgram;

        [NotNull]
        private IAgentDataManager Database => AgentProgram.Database;

        public ExternalClient([NotNull] IAgentProgram agentProgram)
            : base(agentProgram.AgentId, agentProgram.PrivateKey)
        {
            AgentProgram = agentProgram;
        }

        /// <summary>
        /// Submits the specified request to the server and returns the response.
        /// </summary>
        [CanBeNull]
        public IBundledMessage Submit([CanBeNull] IBundledMessage message)
        {
            try
            {
                var headers = new WebHeaderCollection();

                headers.Add("ServerPublicKey", AgentProgram.Server.PublicKey.Serialize().Base64Encode());
                headers.Add("AcceptDownloadUrl", true.ToString());
                headers.Add("AgentGuid", AgentProgram.AgentId.ToString());

                var response = Submit(message, headers);

                // The heartbeat interval is overwritten in the database on every successful
                // submit.
                Database.AgentHeartbeatInterval = response.Headers["HeartbeatInterval"].AsTimeSpan();

                var url = response.Headers["DownloadUrl"];
                if (url.IsNotEmpty())
                {
                    // The download and install run synchronously, and a failure there goes to the
                    // catch below and is rethrown.
                    DownloadAndInstallAgent(new Uri(url));
                }

                if (response.Bundle != null)
                {
                    // Cloud status marks bundles received through this client; InternalClient
                    // creates its bundles as Running.
                    response.Bundle.Extended.StatusFromQueue = AgentStatus.Cloud;
                }

                return response.Bundle;
            }
            catch (Exception ex)
            {
                ex = ex.StripWrapperExceptions();

                // There's not much we can do, so just ignore it
                if (!(ex is SerializationException))
                {
                    ex.Rethrow();
                }
            }

            // Reached after a SerializationException is swallowed, so callers get null instead of
            // a response.
            return null;
        }

        private void DownloadAndInstallAgent([NotNull] Uri url)
        {
            if (url == null)
            {
                return;
            }

            // A new GUID is put in each file name, so repeated downloads into the temp folder
            // never reuse a path.
            var path = Path.Combine(TempFolder.User.App.Name, $"AgentInstaller_{Guid.NewGuid()}.exe");

            using (WebClient client = new WebClient())
            {
                PublicZALVOTOCloud.PrepareClient(client);
                client.DownloadFile(url, path);

                // Only the installer signed by this program's publisher is run.
                if (!Win32.Win32.IsSignedByThisPublisher(path))
                {
                    throw new AgentInstallException("The downloaded agent installer is not signed by this program's publisher: " + url);
                }

                // The installer is started with the /s argument and is not waited for; only the
                // process handle is released.
                Process.Start(path, "/s")?.Dispose();
            }
        }

        /// <summary>
        /// Returns a String that represents the current Object.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// The explicit Dispose is empty, so the using blocks the queues put around this client
        /// release nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }
}
