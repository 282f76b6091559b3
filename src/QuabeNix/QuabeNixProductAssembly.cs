using QuabeNix.Agent;
using QuabeNix.Diagnostics;

namespace QuabeNix;

/// <summary>Registers the framework services every product of the maker resolves.</summary>
public sealed class QuabeNixProductAssembly : IAssemblyRegistrar
{
    public void Register(IApplicationRegistrar registrar)
    {
        registrar.RegisterSingleton<ILogManager, LogManager>();
        registrar.RegisterSingleton<IMessageFactory, MessageFactory>();
        registrar.RegisterSingleton<IMessageQueueLog, MessageQueueLog>();
    }
}
