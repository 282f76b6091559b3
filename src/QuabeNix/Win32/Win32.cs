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

namespace QuabeNix.Win32;

public static class Win32
{
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
    public static bool WTSEnumerateSessions(out IntPtr sessionInfo, out uint count) => throw new NotSupportedException();
    public static void WTSFreeMemory(IntPtr memory) => throw new NotSupportedException();
    public static bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned) => throw new NotSupportedException();
    public static bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue) => throw new NotSupportedException();
}
