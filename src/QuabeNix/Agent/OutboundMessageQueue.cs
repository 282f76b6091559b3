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

namespace QuabeNix.Agent;

public abstract class OutboundMessageQueue : IOutboundMessageQueue
{
    protected OutboundMessageQueue(IAgentDatabase database, IMessageFactory messageFactory, IMessageQueueLog queueLog) { }
    protected IMessageFactory MessageFactory { get; }
    protected IMessageQueueLog QueueLog { get; }
    public virtual void Enqueue(IBundledMessage message) => throw new NotSupportedException();
    public void Fail(IBundledMessage message, Exception error = null) => throw new NotSupportedException();
    protected IBundledMessage GetNextEnqueuedMessage(Guid? agentId) => throw new NotSupportedException();
    public void Reconcile(Guid agentId, OutstandingMessages outstanding) => throw new NotSupportedException();
}
