using QuabeNix.Diagnostics;

namespace QuabeNix;

public interface IProgramInfo
{
    ITracer Tracer { get; }
    /// <summary>
    /// Resolves a registered service; InventoryProgramInfo hands this to its container.
    /// </summary>
    T Resolve<T>();
}
