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

public interface IMessageFactory
{
    IAgentMessage CreateAgentMessage(IBundledMessage message, IRsaPublicKey serverPublicKey);
    IBundledMessage CreateBundledMessage(IAgentMessage message, Guid agentId, IRsaPublicKey serverPublicKey);
    IBundledMessage CreateBundledMessage(Guid agentId, IRsaPublicKey serverPublicKey, byte[] data, byte[] signature, AgentStatus status);
    IBundledMessage CreateEmptyMessage(Guid agentId, IRsaPublicKey serverPublicKey);
}
