using System;
using QuabeNix.Service;

namespace QuabeNix;

public interface IInventoryProgramInfo : IProgramInfo
{
    string AgentProductName { get; }
    string AgentServiceName { get; }
    TimeSpan DefaultAgentHeartbeatInterval { get; }
    ISiblingInfo Sibling { get; }
    /// <summary>
    /// Adds a factory that ServiceThread.Start turns into a started thread.
    /// </summary>
    void Register(Func<ServiceThread> factory);
}
