using QuabeNix.Cloud;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.Serialization;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Agent client that talks to the server through the external connection. Each Submit sets its
    /// own headers and always clears them afterwards.
    /// </summary>
    internal class ExternalClient : ExternalClientConnection, IAgentClient, IDisposable
    {
        protected override Data.RsaPrivateKey SourcePrivateKey => Program.PrivateKey.Key;

        public ExternalClientResponse Submit(byte[] stream, string supersedeCode, string messageId)
        {
            try
            {
                // These headers are added for each call and removed in the finally block, so none
                // carry over to the next request, even when the submit throws.
                AddHeader("AgentGuid", Program.Config.AgentId);
                AddHeader("ServerPublicKey", Program.Config.ServerPublicKey);
                AddHeader("AcceptDownloadUrl", true.ToString());

                var response = base.Submit(stream, supersedeCode, messageId, "*");
                // Every successful submit resets the external heartbeat interval to the value the
                // server sends back.
                AgentHeartbeatThread.SetExternalHeartbeatInterval(response.GetHeader("HeartbeatInterval").AsTimeSpan());
                // An installer reply can still carry data. The response is returned to the caller
                // after the installer has been started.
                if (response.ContentType == "AgentInstaller.exe")
                {
                    // Only the installer signed by this program's publisher is run.
                    var installer = DownloadInstaller(response.GetHeader("DownloadUrl"), response.Data);
                    if (!QuabeNix.Win32.Win32.IsSignedByThisPublisher(installer))
                        throw new Agent.AgentInstallException("The agent installer is not signed by this program's publisher: " + installer);
                    // The installer is started and not waited on. The process handle is disposed
                    // at once, and the ?. covers Process.Start returning null.
                    Process.Start(installer, "/s")?.Dispose();
                }

                return new ExternalClientResponse(response);
            }
            catch (Exception ex)
            {
                // A not-found page counts as "no reply": the null return is treated by SendMessage
                // like an empty response.
                if (ex.StripWrapperExceptions() is ExternalServerPageNotFoundException)
                    return null;
                ex.Rethrow();
                throw;
            }
            finally
            {
                ClearHeaders();
            }
        }

        private static readonly IPublicZALVOTOCloud PublicZALVOTOCloud = Program.Info.Resolve<IPublicZALVOTOCloud>();

        /// <summary>
        /// A download URL takes precedence over inline data. Each call writes to a new GUID-named
        /// file in the user temp folder, so concurrent downloads never share a path. The file is
        /// left in place for the caller. Throws FileNotFoundException when there is neither a URL
        /// nor data.
        /// </summary>
        public static string DownloadInstaller(string downloadUrl, byte[] data)
        {
            var path = Path.Combine(TempFolder.User.App.Name, $"AgentInstaller_{Guid.NewGuid()}.exe");
            if (downloadUrl.IsNotEmpty())
                using (var wc = new WebClient())
                {
                    PublicZALVOTOCloud.PrepareClient(wc);
                    wc.DownloadFile(new Uri(downloadUrl), path);
                    return path;
                }
            if (data == null)
                throw new FileNotFoundException("AgentInstaller.exe not found to download from server");
            File.WriteAllBytes(path, data);
            return path;
        }

        private static ITracer Tracer => Program.Info.Tracer;

        /// <summary>
        /// Serializes the message, encrypts it for the server key, submits it, then decrypts the
        /// reply with this agent's private key. Returns null for no reply, not-found, maintenance,
        /// undecryptable data or a serialization failure. Any other error is traced and rethrown.
        /// </summary>
        public IAgentMessage SendMessage(IAgentMessage message)
        {
            try
            {
                var responseData = new Streamer().Serialize(message);
                var encryptedData = Program.Config.ServerPublicKey.Encrypt(responseData);
                var encryptedResponse = Submit(encryptedData, message.SupersedeCode, message.MessageId)?.Data;
                if (encryptedResponse != null)
                {
                    Tracer.Info("Received {0:#,##0} bytes from server", encryptedResponse.Length);
                    var unencryptedResponse = Program.PrivateKey.Key.Decrypt(encryptedResponse);
                    if (unencryptedResponse != null)
                        return new Streamer().Deserialize<IAgentMessage>(unencryptedResponse);
                }
                return null;
            }
            catch (ExternalServerMaintenanceException)
            {
                return null;
            }
            catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
            {
                Tracer.Warning(ex);
                Log.Current.Debug(ex);
                return null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
                throw;
            }
        }
    }

    public sealed class ExternalClientResponse
    {
        private readonly ExternalClientConnection.Response Response;

        internal ExternalClientResponse(ExternalClientConnection.Response response)
        {
            Response = response;
        }

        public byte[] Data => Response.Data;
    }
}
