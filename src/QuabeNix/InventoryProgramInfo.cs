using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using QuabeNix.Agent;
using QuabeNix.AllaLia;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Service;
using QuabeNix.SupportDatabase;
using QuabeNix.Threading;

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
