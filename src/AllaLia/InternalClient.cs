/*
 * Connects the agent to its server over a WCF net.tcp channel and carries its protocol calls. The
 * constructor sets the connect and normal timeouts and builds the ConnectionChannel proxy. Connect
 * sends identity headers, calls the server's Connect, reads back the server version, installs a
 * matching agent version when the two differ, and then raises any error the server reported in a
 * header. Submit serializes a bundle, signs it with the agent private key, sends the signature as
 * a header and builds a bundle from the reply data and reply signature. Every channel call runs in
 * its own OperationContextScope so that headers can be written and read, and disposal closes or
 * aborts the channel on a background task.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.AllaLia.Protocol;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia
{
    [UsedImplicitly]
    internal sealed class InternalClient : ProtocolConnection, IInternalClient
    {
        /// <summary>
        /// Static, so every instance reads the same settings. UseServerAppDomain with a debugger
        /// attached redirects the channel to localhost.
        /// </summary>
        [NotNull]
        public static ProtocolDebugConfiguration DebugConfig { get; } = new ProtocolDebugConfiguration();

        [NotNull]
        private readonly IAgentInstaller AgentInstaller;

        [NotNull]
        private readonly ConnectionChannel Channel;

        [NotNull]
        private readonly IAgentProgram AgentProgram;

        [NotNull]
        private readonly IMessageFactory MessageFactory;

        /// <summary>
        /// Makes Dispose clean up only once, however often it is called.
        /// </summary>
        [NotNull]
        private readonly OneTimeSwitch IsDisposed = new OneTimeSwitch();

        public InternalClient([NotNull] IAgentProgram agentProgram, [NotNull] IMessageFactory messageFactory, [NotNull] IAgentInstaller agentInstaller)
        {
            AgentProgram = agentProgram;
            MessageFactory = messageFactory;
            AgentInstaller = agentInstaller;
            NormalTimeout = TimeSpan.FromMinutes(2.5); // 150 seconds
            ConnectTimeout = TimeSpan.FromMinutes(0.5); // 30 seconds
            // CreateChannel reads AgentProgram.Server, so AgentProgram must be assigned before
            // this call.
            Channel = CreateChannel();

            // Integration tests without a debugger use 5 seconds for both timeouts, and debug runs
            // with a debugger attached use 5 minutes.
            if (AppInfo.IsIntegrationTesting && !Debugger.IsAttached)
            {
                ConnectTimeout = NormalTimeout = TimeSpan.FromSeconds(5);
            }
            else if (AppInfo.IsDebug && Debugger.IsAttached)
            {
                ConnectTimeout = NormalTimeout = TimeSpan.FromMinutes(5);
            }
        }

        protected override IRsaPrivateKey PrivateKey => AgentProgram.PrivateKey;

        public TimeSpan ConnectTimeout { get; }

        public TimeSpan NormalTimeout { get; }

        private static ITracer Tracer => Program.Info.Tracer;

        public CommunicationState State => Channel.State;

        public static IProductProtocolSetup ProtocolSetup => Program.Info.Resolve<IProductProtocolSetup>();

        public Version ServerVersion { get; private set; }

        [CanBeNull]
        IBundledMessage IAgentClient.Submit(IBundledMessage bundle)
        {
            try
            {
                // The serialized bytes are signed with the agent private key, and the signature
                // travels as a header next to the message.
                var messageData = new Streamer().Serialize(bundle);
                byte[] signature = PrivateKey.Sign(messageData);

                (messageData, signature) = Channel.SendMessage(messageData.AsArray(), signature);

                // A reply with no data returns null.
                if (messageData != null)
                {
                    // The bundle is built from the reply bytes and the server's reply signature,
                    // with status Running.
                    return MessageFactory.CreateBundledMessage(AgentProgram.AgentId, AgentProgram.Server.PublicKey, messageData.ToByteArray(), signature.ToByteArray(), AgentStatus.Running);
                }
            }
            catch (AgentNotInstalledException ex) when (ex.UninstallId == AgentProgram.AgentId)
            {
                // When the server says this very agent ID is not installed, an uninstall starts
                // without being awaited and null is returned. A different UninstallId falls to the
                // later clauses and is rethrown.
                AgentInstaller.UninstallAsync().FireAndForget();
            }
            catch (Exception ex) when (ex.StripWrapperExceptions() is SerializationException)
            {
            }
            catch (Exception)
            {
                // SerializationExceptions are swallowed by the clause above and return null, and
                // everything else propagates.
                throw;
            }

            return null;
        }

        [NotNull]
        public string ExecuteIntegration([NotNull] string input)
        {
            // The channel runs the call in its own scope and raises any Error header sent back.
            return Channel.ExecuteIntegration(input);
        }

        public bool SendScanStep([NotNull] ComputerScanId scanId, [NotNull] string step)
        {
            return Channel.SendScanStep(scanId, step);
        }

        public void Connect()
        {
            try
            {
                // The short connect timeout applies only to the handshake and is replaced by
                // NormalTimeout once Connect succeeds.
                Channel.InnerChannel.OperationTimeout = ConnectTimeout;
                // Headers added inside this scope go out with the Connect call, and the reply
                // headers are read in the same scope.
                using (new OperationContextScope(Channel.InnerChannel))
                {
                    var currentVersion = AppInfo.Entry.Version;
                    AddHeader("ClientId", AgentProgram.AgentId.ToString());
                    AddHeader("Version", currentVersion.AsString());
                    AddHeader("PublicKey", PrivateKey.PublicKey.ToXml().AsString());
                    AddHeader("MachineName", Environment.MachineName);

                    Program.QA.SendStatusOverride(this);

                    // Protocol version 4 is sent, and the returned value is not used.
                    Channel.Connect(4);

                    Program.QA.ReceiveStatusOverride(this);

                    ServerVersion = GetHeader("Version").AsVersion();

                    // Any difference triggers an upgrade, older or newer. Example: client 2.0
                    // against server 2.1 downloads and installs the 2.1 installer before Connect
                    // returns.
                    if (ServerVersion != currentVersion)
                    {
                        GetNewInstallerAndUpgrade(ServerVersion);
                    }

                    // Passing false means an Error header that cannot be deserialized still
                    // throws.
                    ThrowErrorHeader(false);
                }

                Channel.InnerChannel.OperationTimeout = NormalTimeout;
            }
            catch (Exception ex)
            {
                // On failure the channel is closed in the background, the endpoint address is
                // attached to the exception's Data, and the original exception is rethrown.
                Cleanup();

                ex.Data["Address"] = Channel.Address;
                throw;
            }
        }

        internal void Cleanup()
        {
            // Closes the channel unless it is faulted; if Close throws, it aborts unless the
            // channel is already closed, and errors from Abort are ignored. State is read live
            // when the task runs.
            Tasks.Run(() =>
            {
                try
                {
                    if (State != CommunicationState.Faulted)
                    {
                        Channel.Close();
                    }
                }
                catch (Exception)
                {
                    if (State != CommunicationState.Closed)
                    {
                        try
                        {
                            Channel.Abort();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }, false);
        }

        [NotNull]
        protected override IStreamerSurrogate CreateCancellationTokenSurrogate()
        {
            // Cancellation tokens and progress objects cannot cross this connection, because each
            // of these surrogate factories throws NotSupportedException.
            throw new NotSupportedException();
        }

        private ConnectionChannel CreateChannel()
        {
            // The host name and port are resolved to an address string for the net.tcp URI.
            var hostNameIp = Network.GetIpAddressAndPort(AgentProgram.Server.HostName, AgentProgram.Server.Port);

            string uri = "net.tcp://" + hostNameIp + "/IAgentProtocolInterface";

            if (DebugConfig.UseServerAppDomain && Debugger.IsAttached)
            {
                uri = $"net.tcp://localhost:{AgentProgram.Server.Port}/IAgentProtocolInterface";
            }

            // The binding has security disabled, and submitted bundles carry their own RSA
            // signature header from Submit.
            return new ConnectionChannel(ProtocolDefaults.CreateTcpBindingSecurityDisabled(), new EndpointAddress(new Uri(uri)), this);
        }

        [NotNull]
        protected override IStreamerSurrogate CreateProgressActionSurrogate(Type progressType)
        {
            throw new NotSupportedException();
        }

        protected override IStreamerSurrogate CreateProgressInterfaceSurrogate(Type progressType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Only the first call with disposing true passes the switch, and later calls do
            // nothing.
            if (disposing && IsDisposed.TrySwitch())
            {
                // State and Channel are captured at dispose time, so the background task works
                // from that snapshot rather than the live State used by Cleanup.
                var asyncState = (State, Channel);
                Task.Factory.StartNew(
                    (obj) =>
                    {
                        DoCleanup(((CommunicationState, ConnectionChannel))obj);
                    }, asyncState).FireAndForget();
            }
        }

        private static void DoCleanup((CommunicationState, ConnectionChannel) asyncState)
        {
            try
            {
                // The close-or-abort logic matches Cleanup, except that a failed Abort is logged
                // at debug level.
                if (asyncState.Item1 != CommunicationState.Faulted)
                {
                    asyncState.Item2.Close();
                }
            }
            catch (Exception)
            {
                try
                {
                    if (asyncState.Item1 != CommunicationState.Closed)
                    {
                        asyncState.Item2.Abort();
                    }
                }
                catch (Exception ex)
                {
                    Log.Current.Debug(ex);
                }
            }
        }

        [NotNull]
        public string GetHeader([NotNull] string name)
        {
            name.ThrowOnArgumentIsEmpty(nameof(name));
            // Looks the name up in the protocol namespace of the current OperationContext, so it
            // only works inside a scope after a call. A missing header returns an empty string.
            int headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader(name, "https://zalvoto.com/protocol");
            if (headerIndex == -1)
            {
                return string.Empty;
            }

            return OperationContext.Current.IncomingMessageHeaders.GetHeader<string>(headerIndex);
        }

        private void GetNewInstallerAndUpgrade([NotNull] Version newVersion)
        {
            // The installer download may outlast the short connect timeout, so the normal timeout
            // is applied first.
            Channel.InnerChannel.OperationTimeout = NormalTimeout;

            // The stream is read fully into an immutable array and disposed, and Wait blocks until
            // the install finishes.
            using var installer = Channel.GetInstaller();
            AgentInstaller.DownloadAndInstallAsync(default, installer.ReadToEnd().ToImmutableArray(), newVersion).Wait();
        }

        /// <summary>
        /// Gives the base connection the server's stored public key as the key of the connected
        /// system.
        /// </summary>
        protected override IRsaPublicKey GetPublicKeyForConnectedSystem()
        {
            return AgentProgram.Server.PublicKey;
        }

        private void ThrowErrorHeader(bool ignoreDeserializationExceptions)
        {
            try
            {
                // With no Error header the decoded bytes are empty and the method returns without
                // throwing.
                var errorBytes = GetHeader("Error").Base64Decode();
                if (errorBytes.IsEmpty())
                {
                    return;
                }

                // deserialize the error and throw
                Streamer.Deserialize<ProtocolError>(errorBytes, false).Throw();
            }
            catch (Exception) when (ignoreDeserializationExceptions)
            {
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
        /// A ClientBase proxy in which each call opens a scope on InnerChannel, so InternalClient's
        /// AddHeader and GetHeader act on that call. The Error header is then checked before the
        /// result is returned.
        /// </summary>
        private sealed class ConnectionChannel : ClientBase<IAgentProtocolInterface>, IAgentProtocolInterface
        {
            [NotNull]
            private readonly InternalClient Client;

            public ConnectionChannel([NotNull] Binding binding, [NotNull] EndpointAddress endpoint, [NotNull] InternalClient client)
            : base(binding, endpoint)
            {
                Client = client;
                // The endpoint text is kept so that Connect can attach it to exceptions.
                Address = endpoint.ToString();
            }

            [NotNull]
            public string Address { get; }

            public int Connect(int clientProtocolVersion)
            {
                // No scope is opened here; InternalClient.Connect supplies the scope and the
                // headers for this call.
                return Channel.Connect(clientProtocolVersion);
            }

            [NotNull]
            public Stream GetInstaller()
            {
                using (new OperationContextScope(InnerChannel))
                {
                    var result = Channel.GetInstaller();

                    Client.ThrowErrorHeader(ignoreDeserializationExceptions: false);

                    return result;
                }
            }

            [CanBeNull]
            public byte[] SendMessage(byte[] bytes)
            {
                // The one-argument overload is unsupported, and messages go through the overload
                // that also takes a signature.
                throw new NotSupportedException();
            }

            public bool SendScanStep([NotNull] ComputerScanId scanId, [NotNull] string step)
            {
                scanId.ThrowOnArgumentIsNull(nameof(scanId));
                step.ThrowOnArgumentIsNull(nameof(step));
                using (new OperationContextScope(InnerChannel))
                {
                    var result = Channel.SendScanStep(scanId, step);

                    Client.ThrowErrorHeader(ignoreDeserializationExceptions: false);

                    return result;
                }
            }

            [NotNull]
            public string ExecuteIntegration(string input)
            {
                input.ThrowOnArgumentIsNull(nameof(input));
                using (new OperationContextScope(InnerChannel))
                {
                    var result = Channel.ExecuteIntegration(input);

                    Client.ThrowErrorHeader(ignoreDeserializationExceptions: false);

                    return result;
                }
            }

            public (byte[] Data, byte[] Signature) SendMessage([NotNull] byte[] bytes, byte[] signature)
            {
                using (new OperationContextScope(InnerChannel))
                {
                    // The signature header is attached before the call, and the reply's Signature
                    // header is read in the same scope once the error check passes.
                    Client.AddHeader("Signature", signature.Base64Encode());

                    var result = Channel.SendMessage(bytes);

                    Client.ThrowErrorHeader(ignoreDeserializationExceptions: false);

                    signature = Client.GetHeader("Signature").Base64Decode();

                    return (result, signature);
                }
            }
        }
    }
}
