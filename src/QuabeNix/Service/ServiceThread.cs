using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.Service;

public abstract class ServiceThread
{
    protected ServiceThread(TimeSpan interval) { }
    /// <summary>The factories that InventoryProgramInfo.Register hands on; Start creates a thread from each.</summary>
    internal static readonly List<Func<ServiceThread>> Factories = new();
    public static IEnumerable<ServiceThread> AllThreads { get; }
    public TimeSpan Interval { get; set; }
    protected CancellationToken StoppingToken { get; }
    protected abstract void Execute();
    protected void RunImmediately() => throw new NotSupportedException();
    public static void Start() => throw new NotSupportedException();
    public static Task StopAllAsync() => throw new NotSupportedException();
}
