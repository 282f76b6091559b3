using System;

namespace QuabeNix;

/// <summary>
/// Registers and resolves services. Each assembly adds its own services through IAssemblyRegistrar.
/// </summary>
public interface IApplicationRegistrar
{
    /// <summary>
    /// T must have a public parameterless constructor, as the new() constraint requires.
    /// </summary>
    void RegisterAssembly<T>() where T : IAssemblyRegistrar, new();
    IRegistration RegisterSingleton<TInterface>(Func<TInterface> factory);
    IRegistration RegisterSingleton<TInterface, TImplementation>() where TImplementation : TInterface;
    T Resolve<T>();
}
