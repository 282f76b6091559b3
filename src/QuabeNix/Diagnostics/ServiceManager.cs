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

namespace QuabeNix.Diagnostics;

public static class ServiceManager
{
    public static void Install(string name, string displayName, string commandLine, string description, string machineName) => throw new NotSupportedException();
    public static bool IsInstalled(string name, string machineName = null) => throw new NotSupportedException();
    public static void SetServiceAutoStart(string name, string machineName = null) => throw new NotSupportedException();
    public static void Start(string name, TimeSpan timeout, string[] args, string machineName) => throw new NotSupportedException();
    public static bool TryStart(string name, TimeSpan timeout) => throw new NotSupportedException();
    public static bool TryStop(string name, TimeSpan timeout) => throw new NotSupportedException();
    public static void Uninstall(string name, string machineName) => throw new NotSupportedException();
}
