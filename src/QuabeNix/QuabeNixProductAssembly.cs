using System;

namespace QuabeNix;

public sealed class QuabeNixProductAssembly : IAssemblyRegistrar
{
    public void Register(IApplicationRegistrar registrar) => throw new NotSupportedException();
}
