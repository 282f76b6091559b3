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

public class DatabaseManager : IDatabaseManager
{
    public ITargetDatabaseConfig Config { get; }
    public static DatabaseManager Current { get; }
    public string DirectoryName { get; }
    public static bool IsInitialized { get; }
    public ISqliteConnection Connect() => throw new NotSupportedException();
    public static void Initialize(IDatabaseSchema schema, ITargetDatabaseConfig config) => throw new NotSupportedException();
    public string ReadSetting(string name) => throw new NotSupportedException();
    public void UpdateSchema() => throw new NotSupportedException();
    public void UseNewDates() => throw new NotSupportedException();
    public void WriteSetting(string name, string value) => throw new NotSupportedException();
}
