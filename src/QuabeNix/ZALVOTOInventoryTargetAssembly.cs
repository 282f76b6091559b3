using QuabeNix.Cloud;
using QuabeNix.Protocol;

namespace QuabeNix;

/// <summary>Registers the services of the inventory product that its agent resolves.</summary>
public sealed class ZALVOTOInventoryTargetAssembly : IAssemblyRegistrar
{
    public void Register(IApplicationRegistrar registrar)
    {
        registrar.RegisterSingleton<IPublicZALVOTOCloud, PublicZALVOTOCloud>();
        registrar.RegisterSingleton<IProductProtocolSetup, ProductProtocolSetup>();
    }
}
