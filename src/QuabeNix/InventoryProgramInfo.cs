using System;
using QuabeNix.Diagnostics;
using QuabeNix.Service;

namespace QuabeNix;

public abstract class InventoryProgramInfo : IInventoryProgramInfo
{
    protected InventoryProgramInfo() { }
    public string AgentProductName { get; }
    public string AgentServiceName { get; }
    public TimeSpan DefaultAgentHeartbeatInterval { get; }
    public static IInventoryProgramInfo Root { get; }
    public ISiblingInfo Sibling { get; }
    public ITracer Tracer { get; }
    protected virtual bool _licenseRequired { get; }
    public void Register(Func<ServiceThread> factory) => throw new NotSupportedException();
    public T Resolve<T>() => throw new NotSupportedException();
}
