namespace QuabeNix;

/// <summary>
/// Implemented once per assembly to add its services, as QuabeNixProductAssembly does.
/// </summary>
public interface IAssemblyRegistrar
{
    void Register(IApplicationRegistrar registrar);
}
