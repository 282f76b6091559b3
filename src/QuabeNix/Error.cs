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

public sealed class Error
{
    public static Error Empty { get; }
    public bool IsEmpty { get; }
    public bool IsNotEmpty { get; }
    public string Message { get; }
    public static Error Create(Exception ex) => throw new NotSupportedException();
    public static Error Create(string encoded) => throw new NotSupportedException();
    public string EncodeAsString() => throw new NotSupportedException();
}
