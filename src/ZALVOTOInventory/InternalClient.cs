using QuabeNix.Diagnostics;
using QuabeNix.IO;
using QuabeNix.Net;
using QuabeNix.AllaLia;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Agent client over WCF net.tcp. The constructor connects and completes the handshake. On
    /// failure it closes the channel and rethrows.
    /// </summary>
    internal sealed class InternalClient : ProtocolConnection, IAgentClient, IDisposable
    {
        public static ProtocolDebugConfiguration DebugConfig { get; } = new ProtocolDebugConfiguration();

        [NotNull]
        private ConnectionChannel Channel { get; }

        public TimeSpan ConnectTimeout { get; }
        public TimeSpan NormalTimeout { get; }
        public static IProductProtocolSetup ProtocolSetup => Program.Info.Resolve<IProductProtocolSetup>();
        public Version ServerVersion { get; }
        public CommunicationState State => Channel.State;

        private bool _isDisposed;

        public InternalClient()
        {
            var ipEndPoint = Network.GetIpAddressAndPort(Program.Config.ServerHostName, Program.Config.ServerPort);
            var address = $"net.tcp://{ipEndPoint}/{nameof(QuabeNix.AllaLia.IAgentProtocolInterface)}";
            var binding = ProtocolDefaults.CreateTcpBinding();
            // Transport security is off. Message payloads are instead encrypted for the server key
            // and signed with the agent key in SendMessage.
            binding.Security.Mode = SecurityMode.None;
            try
            {
                Channel = new ConnectionChannel(binding, new EndpointAddress(address), this);

                // The defaults are 2.5 minutes normal and 30 seconds connect. Integration tests
                // without a debugger use 5 seconds for both, and a debug build under a debugger
                // uses 5 minutes for both.
                NormalTimeout = TimeSpan.FromMinutes(2.5);
                ConnectTimeout = TimeSpan.FromMinutes(.5);
                if (AppInfo.IsIntegrationTesting && !System.Diagnostics.Debugger.IsAttached)
                {
                    ConnectTimeout = NormalTimeout = TimeSpan.FromSeconds(5);
                }
                else if (AppInfo.IsDebug && System.Diagnostics.Debugger.IsAttached)
                {
                    ConnectTimeout = NormalTimeout = TimeSpan.FromMinutes(5);
                }
                // The short connect timeout covers only the handshake. It is raised to
                // NormalTimeout once the handshake succeeds.
                Channel.InnerChannel.OperationTimeout = ConnectTimeout;

                // Headers added inside this scope go out with the Connect call. GetHeader reads
                // that reply's headers while the scope is still open.
                using (new OperationContextScope(Channel.InnerChannel))
                {
                    var clientVersion = AppInfo.Entry.Version;
                    AddHeader("ClientId", Program.Config.AgentId.ToString());
                    AddHeader("Version", clientVersion.AsString());
                    AddHeader("PublicKey", Program.PrivateKey.Key.PublicKey.ToXml().AsString());

                    // A fresh GUID per connection is encrypted for the server and signed with the
                    // agent key. This lets the server read the nonce and check that it came from
                    // the holder of this agent's private key.
                    var nonce = Guid.NewGuid().ToByteArray();
                    var encrypted = Program.Config.ServerPublicKey.EncryptKey(nonce);
                    var signature = Program.PrivateKey.Key.Sign(nonce);
                    AddHeader("RequestId", encrypted.Base64Encode());
                    AddHeader("Signature", signature.Base64Encode());

                    Program.QA.SendStatusOverride(this);
                    // 4 is the client protocol version passed to the server.
                    Channel.Connect(4);
                    Program.QA.ReceiveStatusOverride(this);

                    ServerVersion = GetHeader("Version").AsVersion();
                    // Any version difference, higher or lower, triggers an install. The
                    // constructor blocks until that install task completes.
                    if (ServerVersion != clientVersion)
                        GetNewInstallerAndUpgrade(ServerVersion);
                    // Passing false means an unreadable error header is rethrown rather than
                    // ignored.
                    ThrowErrorHeader(false);
                }
                Channel.InnerChannel.OperationTimeout = NormalTimeout;
            }
            catch (Exception ex)
            {
                Cleanup();
                // The endpoint address is attached to the exception data so failures show where
                // the agent tried to connect.
                ex.Data[nameof(Channel.Address)] = Channel.Address;
                throw;
            }
        }

        public void Dispose() => Dispose(true);

        private static ITracer Tracer => Program.Info.Tracer;

        /// <summary>
        /// The reply signature is checked before decrypting, and a mismatch throws
        /// AgentPublicKeyException. Serialization failures return null; other errors propagate.
        /// </summary>
        public IAgentMessage SendMessage(IAgentMessage message)
        {
            try
            {
                var responseData = new Streamer().Serialize(message);
                var encryptedData = Program.Config.ServerPublicKey.Encrypt(responseData);
                var signature = Program.PrivateKey.Key.Sign(encryptedData);
                Log.Current.Debug($"{nameof(SendMessage)}: sending {message}");
                byte[] encryptedResponse;
                (encryptedResponse, signature) = Channel.SendMessage(encryptedData, signature, message.MessageId, message.SupersedeCode);
                if (encryptedResponse != null)
                {
                    VerifySignature(encryptedResponse, signature);
                    var unencryptedResponse = Program.PrivateKey.Key.Decrypt(encryptedResponse);
                    var responseMessage = new Streamer().Deserialize<IAgentMessage>(unencryptedResponse);
                    Log.Current.Debug($"{nameof(SendMessage)}: returned {responseMessage}");
                    return responseMessage;
                }
                Log.Current.Debug($"{nameof(SendMessage)}: returned (null)");
                return null;
            }
            catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
            {
                Log.Current.Debug(ex);
                return null;
            }
        }

        public void AddHeader(string name, string value)
        {
            // Needs an active OperationContextScope, because OperationContext.Current is null
            // outside one. The namespace must match the one GetHeader searches.
            OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(name, "https://vendor.example/protocol", value));
        }

        /// <summary>
        /// Runs on a background task so the caller is not blocked. A faulted channel is not closed.
        /// If Close fails, Abort is tried unless the channel is already Closed. Abort failures are
        /// swallowed.
        /// </summary>
        internal void Cleanup()
        {
            Tasks.Run(() =>
            {
                switch (State)
                {
                    case CommunicationState.Faulted:
                        break;
                    default:
                        try
                        {
                            Channel.Close();
                        }
                        catch (Exception)
                        {
                            switch (State)
                            {
                                case CommunicationState.Closed:
                                    break;
                                default:
                                    try
                                    {
                                        Channel.Abort();
                                    }
                                    catch (Exception)
                                    {
                                        break;
                                    }
                                    break;
                            }
                        }
                        break;
                }
            });
        }

        protected override IStreamerSurrogate CreateCancellationTokenSurrogate()
        {
            throw new NotSupportedException();
        }

        protected override IStreamerSurrogate CreateProgressActionSurrogate(Type progressType)
        {
            throw new NotSupportedException();
        }

        protected override IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the first call does any work. The channel is closed asynchronously, so Dispose
        /// returns before it is actually closed.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Tasks.Run(DoCleanup);
                }
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Same close-then-abort order as Cleanup, but abort failures are logged.
        /// </summary>
        private void DoCleanup()
        {
            try
            {
                if (State != CommunicationState.Faulted)
                    Channel.Close();
            }
            catch (Exception)
            {
                try
                {
                    if (State != CommunicationState.Closed)
                        Channel.Abort();
                }
                catch (Exception ex)
                {
                    Log.Current.Debug(ex);
                }
            }
        }

        [CanBeNull]
        private byte[] Encrypt(byte[] message)
        {
            try
            {
                return Program.Config.ServerPublicKey.Encrypt(message);
            }
            catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
            {
                Log.Current.Debug(ex);
                return null;
            }
        }

        public string GetHeader(string name)
        {
            var i = OperationContext.Current.IncomingMessageHeaders.FindHeader(name, "https://vendor.example/protocol");
            // FindHeader returns -1 when the header is absent, and null is returned in that case.
            return i == -1 ? null : OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(i);
        }

        private void GetNewInstallerAndUpgrade(Version newVersion)
        {
            // Still inside the handshake, the connect timeout would otherwise limit the installer
            // download.
            Channel.InnerChannel.OperationTimeout = NormalTimeout;
            using var installerStream = Channel.GetInstaller();
            var installer = installerStream.ReadToEnd();
            // Blocks on the install task. A failure surfaces wrapped in an AggregateException.
            Program.DownloadAndInstallAsync(null, installer, newVersion).Wait();
        }

        protected override Data.RsaPublicKey GetOtherPublicKey() => Program.Config.ServerPublicKey;

        public bool SendScanStep(ComputerScanId scanId, string step) => Channel.SendScanStep(scanId, step);

        /// <summary>
        /// The Error header holds a base64-serialized ProtocolError, which is thrown as an
        /// exception when present. Passing true drops an unreadable error silently; every call
        /// shown passes false.
        /// </summary>
        private void ThrowErrorHeader(bool ignoreSerializationErrors)
        {
            var errorHeader = GetHeader("Error")?.Base64Decode();
            if (errorHeader != null)
            {
                ProtocolError error;
                try
                {
                    using (var stream = new MemoryStream(errorHeader))
                    {
                        error = Streamer.Deserialize<ProtocolError>(stream, false);
                    }
                }
                catch (Exception ex)
                {
                    if (ignoreSerializationErrors)
                        return;
                    ex.Rethrow();
                    throw;
                }
                error?.Throw();
            }
        }

        private void VerifySignature(byte[] data, byte[] signature)
        {
            if (!Program.Config.ServerPublicKey.VerifySignature(data, signature))
                throw new AgentPublicKeyException();
        }

        /// <summary>
        /// The header is only added while a trace activity is running.
        /// </summary>
        private void AddActivityHeader()
        {
            var activity = Tracer.CurrentActivity;
            if (activity != null)
            {
                AddHeader("ITracerActivity", activity.Serialize().Base64Encode());
            }
        }

        public string ExecuteIntegration(string input)
        {
            return Channel.ExecuteIntegration(input);
        }

        /// <summary>
        /// Every call except Connect opens its own context scope so headers do not leak between
        /// calls, and it checks the reply's Error header before the scope closes. Connect relies on
        /// the scope opened in the constructor.
        /// </summary>
        sealed class ConnectionChannel : ClientBase<IAgentProtocolInterface>, IAgentProtocolInterface
        {
            readonly InternalClient Client;

            public ConnectionChannel(Binding binding, EndpointAddress endpoint, InternalClient client)
                : base(binding, endpoint)
            {
                Client = client;
                Address = endpoint.ToString();
            }

            public string Address { get; }

            public int Connect(int clientProtocolVersion)
            {
                Client.AddActivityHeader();
                return Channel.Connect(clientProtocolVersion);
            }

            public Stream GetInstaller()
            {
                using (new OperationContextScope(InnerChannel))
                {
                    Client.AddActivityHeader();
                    var stream = Channel.GetInstaller();
                    Client.ThrowErrorHeader(false);
                    return stream;
                }
            }

            public bool SendScanStep(ComputerScanId scanId, string step)
            {
                using (new OperationContextScope(InnerChannel))
                {
                    Client.AddActivityHeader();
                    var result = Channel.SendScanStep(scanId, step);
                    Client.ThrowErrorHeader(false);
                    return result;
                }
            }

            public string ExecuteIntegration(string input)
            {
                using (new OperationContextScope(InnerChannel))
                {
                    Client.AddActivityHeader();
                    var result = Channel.ExecuteIntegration(input);
                    Client.ThrowErrorHeader(false);
                    return result;
                }
            }

            public (byte[], byte[]) SendMessage(byte[] data, byte[] signature, string messageId, string supersedeCode)
            {
                using (new OperationContextScope(InnerChannel))
                {
                    Client.AddActivityHeader();
                    var result = Channel.SendMessage(data, signature, messageId, supersedeCode);
                    Client.ThrowErrorHeader(false);
                    return result;
                }
            }
        }
    }
}
