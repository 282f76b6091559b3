using System;

namespace QuabeNix;

public sealed class ZALVOTOInventoryTargetAssembly : IAssemblyRegistrar
{
    public void Register(IApplicationRegistrar registrar) => throw new NotSupportedException();
}
