/*
 * Registers the agent's components with the application registrar. The two dependent assemblies
 * come first, then one singleton per agent interface, some also registered under a second
 * interface through AddInterface. Last, it registers a callback that resolves the heartbeat
 * singleton as a ServiceThread.
 */
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.AllaLia.Deploy;
using QuabeNix.Service;

namespace QuabeNix.AllaLia;

public sealed class AllaLiaAssembly : IAssemblyRegistrar {
    public void Register(IApplicationRegistrar registrar) {
        registrar.RegisterAssembly<QuabeNixProductAssembly>();
        registrar.RegisterAssembly<ZALVOTOInventoryTargetAssembly>();

        registrar.RegisterSingleton<IAgentHeartbeatThread, AgentHeartbeatThread>();

        registrar.RegisterSingleton<IDatabaseSchema, Schema>().AddInterface<IDatabaseSchemaInfo>();

        registrar.RegisterSingleton<ITargetDatabaseConfig, TargetDatabaseConfig>().AddInterface<ISqliteDatabaseConfig>();
        // Registered through a factory that returns the existing global database manager instead
        // of an implementation type.
        registrar.RegisterSingleton<IDatabaseManager>(() => ZALVOTOInventory.DatabaseManager.Current);
        registrar.RegisterSingleton<IAgentDataManager, AgentDataManager>().AddInterface<IAgentDatabase>();

        registrar.RegisterSingleton<IAgentInstaller, AgentInstaller>();
        registrar.RegisterSingleton<IClientFactory, ClientFactory>();
        registrar.RegisterSingleton<IClientStatus, ClientStatus>();
        registrar.RegisterSingleton<IAgentScanner, AgentScanner>();
        registrar.RegisterSingleton<IAgentProgram, AgentProgram>();
        registrar.RegisterSingleton<IAgentService, AgentService>();
        registrar.RegisterSingleton<ISessionEvents, SessionEvents>();
        registrar.RegisterSingleton<IAgentPrivateKey, AgentPrivateKey>();
        registrar.RegisterSingleton<IAgentOutboundMessageQueue, AgentOutboundMessageQueue>().AddInterface<IOutboundMessageQueue>();
        registrar.RegisterSingleton<IAgentInboundMessageQueue, AgentInboundMessageQueue>().AddInterface<IInboundMessageQueue>();
        registrar.RegisterSingleton<IDeployRunner, DeployRunner>();
        registrar.RegisterSingleton<QuabeNix.SupportDatabase.ISupportDatabaseApplicationProvider, SupportDatabase.SupportDatabaseApplicationProvider>();
        // The cast requires the registered heartbeat implementation to derive from ServiceThread;
        // it fails when the callback runs if it does not.
        Program.Info.Register(() => (ServiceThread)registrar.Resolve<IAgentHeartbeatThread>());
    }
}
