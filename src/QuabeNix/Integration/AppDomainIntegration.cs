using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;

namespace QuabeNix.Integration;

/// <summary>
/// Hosts a program assembly (such as the deploy runner) in its own AppDomain and passes Transfer
/// messages both ways: SendMessage hands one to the program, and the program's messages go to the
/// session's handler, whose answer goes back to the program.
/// </summary>
public static class AppDomainIntegration
{
    /// <summary>A session for the assembly's runner; nothing is loaded before Open.</summary>
    public static ISession CreateRequestSession(FileInfo assemblyFile, Func<Transfer, Transfer> handler, IDictionary<string, object> values) =>
        new Session(assemblyFile, handler, values);

    public interface ISession
    {
        bool IsClosed { get; }

        /// <summary>Unloads the AppDomain; again is a no-op.</summary>
        void Close();

        /// <summary>Creates the AppDomain, loads the assembly and opens its runner.</summary>
        void Open();

        void SendMessage(Transfer message);
    }

    /// <summary>
    /// The hosted program: the public class of the assembly that implements this, with a public
    /// parameterless constructor. It runs in the session's AppDomain.
    /// </summary>
    public interface IRunner
    {
        /// <summary>The session's values, and the host that takes the runner's messages.</summary>
        void Open(IDictionary<string, object> values, IHost host);

        /// <summary>A message from the agent; returns without waiting for the work it starts.</summary>
        void Receive(Transfer message);
    }

    public interface IHost
    {
        /// <summary>Passes a message to the session's handler and returns its answer.</summary>
        Transfer Send(Transfer message);
    }

    sealed class Session : ISession
    {
        readonly FileInfo AssemblyFile;
        readonly Host Host;
        readonly IDictionary<string, object> Values;
        AppDomain _domain;
        Loader _loader;
        bool _closed;

        public Session(FileInfo assemblyFile, Func<Transfer, Transfer> handler, IDictionary<string, object> values)
        {
            AssemblyFile = assemblyFile;
            Host = new Host(handler);
            Values = values;
        }

        public bool IsClosed => _closed;

        public void Open()
        {
            // The framework assemblies load from this program's folder, the runner from its own.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ApplicationName = AssemblyFile.Name };
            _domain = AppDomain.CreateDomain(AssemblyFile.Name, null, setup);
            try
            {
                _loader = (Loader)_domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName);
                _loader.Open(AssemblyFile.FullName, Values, Host);
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void SendMessage(Transfer message) => _loader.Receive(message);

        public void Close()
        {
            lock (Host)
            {
                if (_closed)
                    return;
                _closed = true;
            }
            RemotingServices.Disconnect(Host);
            if (_domain != null)
                AppDomain.Unload(_domain);
        }
    }

    /// <summary>Lives in the session's AppDomain and holds the runner.</summary>
    sealed class Loader : MarshalByRefObject
    {
        IRunner _runner;

        public void Open(string assemblyFile, IDictionary<string, object> values, IHost host)
        {
            var type = Assembly.LoadFrom(assemblyFile).GetExportedTypes().First(t => typeof(IRunner).IsAssignableFrom(t));
            _runner = (IRunner)Activator.CreateInstance(type);
            _runner.Open(values, host);
        }

        public void Receive(Transfer message) => _runner.Receive(message);

        // Both objects live as long as the session, however long the runner stays silent.
        public override object InitializeLifetimeService() => null;
    }

    sealed class Host : MarshalByRefObject, IHost
    {
        readonly Func<Transfer, Transfer> Handler;

        public Host(Func<Transfer, Transfer> handler)
        {
            Handler = handler;
        }

        public Transfer Send(Transfer message) => Handler(message);

        public override object InitializeLifetimeService() => null;
    }
}
