using System;
using QuabeNix.Diagnostics;
using QuabeNix.Service;
using QuabeNix.Targeting;

namespace QuabeNix;

/// <summary>The program info of an inventory product; the most recently built one is the Root.</summary>
public abstract class InventoryProgramInfo : IInventoryProgramInfo
{
    internal readonly Container Container = new();

    protected InventoryProgramInfo()
    {
        // Each construction replaces Root, so the instance built last is the one Root returns.
        Root = this;
    }

    public string AgentProductName => AppInfo.Entry.ProductName;
    public string AgentServiceName => "AllaLia";
    public TimeSpan DefaultAgentHeartbeatInterval => TimeSpan.FromMinutes(5);
    public static IInventoryProgramInfo Root { get; private set; }
    public ISiblingInfo Sibling { get; } = new SiblingInfo();
    public ITracer Tracer { get; } = new ProgramTracer();
    protected virtual bool _licenseRequired => true;

    public void Register(Func<ServiceThread> factory)
    {
        // Locked because ServiceThread.Start copies this list under the same lock.
        lock (ServiceThread.Factories)
            ServiceThread.Factories.Add(factory);
    }

    public T Resolve<T>() => Container.Resolve<T>();

    private sealed class ProgramTracer : ITracer
    {
    }
}
