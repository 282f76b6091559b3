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

namespace QuabeNix.Data;

public static class Compression
{
    public static byte[] CompressToGzip(byte[] data) => throw new NotSupportedException();
    public static void DecompressAllFilesFromCab(string cab, string folder) => throw new NotSupportedException();
    public static void DecompressFileFromGzip(string source, string destination, bool a, bool b) => throw new NotSupportedException();
    public static void DecompressFileFromGzipBytes(byte[] data, string destination) => throw new NotSupportedException();
    public static byte[] DecompressFromGzip(byte[] data) => throw new NotSupportedException();
    public static bool IsGzipBytes(byte[] data) => throw new NotSupportedException();
}
