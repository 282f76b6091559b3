// Stands in for the product's inventory scanner program, ZALVOTOInventoryScanner.exe, which the agent
// (AgentScanner) runs from beside AllaLia.exe as `ZALVOTOInventoryScanner.exe "<scan file>" "<log file>"`.
// It reads the scan file's Settings and Scanners tables, scans this machine for each scanner listed,
// writes the results into the file, then leaves the plain result as <scan file>.bak and the scan file
// gzip-compressed, which is how the agent reads it back and sends it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Mono.Data.Sqlite;

namespace QuabeNix.ZALVOTOInventoryScanner;

internal static class Program
{
    static string _logFile;

    const string NoDirectory = "No directory: this computer is not joined to an Active Directory domain.";

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: ZALVOTOInventoryScanner.exe <scan file> [<log file>]");
            return 2;
        }
        var fileName = Path.GetFullPath(args[0]);
        _logFile = args.Length > 1 ? args[1] : fileName + ".log";
        try
        {
            Log($"Scanning into {fileName}");
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The scan file does not exist.", fileName);
            }
            Scan(fileName);
            File.Copy(fileName, fileName + ".bak", true);
            var bytes = File.ReadAllBytes(fileName);
            using (var output = new GZipStream(File.Create(fileName), CompressionMode.Compress))
            {
                output.Write(bytes, 0, bytes.Length);
            }
            Log("Scan finished");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"Scan failed: {ex.GetType().FullName}: {ex.Message}");
            return 1;
        }
    }

    static void Scan(string fileName)
    {
        using (var connection = new SqliteConnection($"Data Source={fileName}"))
        {
            connection.Open();
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Query(connection, "select Name, Value from Settings"))
            {
                settings[(string)row[0]] = row[1] as string;
            }
            var scanners = Query(connection, "select ScannerId, Name from Scanners order by ScannerId");
            var stepFiles = !(settings.TryGetValue("DisableStepFiles", out var disable) && string.Equals(disable, "True", StringComparison.OrdinalIgnoreCase));
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var scanner in scanners)
                {
                    var name = (string)scanner[1];
                    Log($"Scanner {name}");
                    if (stepFiles)
                    {
                        WriteStepFile(Path.GetDirectoryName(fileName), name);
                    }
                    string error = null;
                    try
                    {
                        switch (name)
                        {
                            case "Computer":
                                ScanComputer(connection, settings, scanners.Any(item => (string)item[1] == "ActiveDirectory"));
                                break;
                            case "NetworkAdapters":
                                ScanNetworkAdapters(connection);
                                break;
                            case "ActiveDirectory":
                                throw new InvalidOperationException(NoDirectory);
                            default:
                                throw new NotSupportedException($"Unknown scanner: {name}");
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Log($"Scanner {name} failed: {error}");
                    }
                    Execute(connection, "update Scanners set Error = @0 where ScannerId = @1", error, scanner[0]);
                }
                transaction.Commit();
            }
        }
    }

    /// <summary>The agent relays the step (the URL-decoded part between "step." and ".txt") to the server as the scan's progress.</summary>
    static void WriteStepFile(string folder, string name)
    {
        var step = Path.Combine(folder, $"step.{Uri.EscapeDataString(name)}.txt");
        File.Delete(step);
        File.WriteAllText(step, $"{DateTime.Now:s} {name}");
    }

    static void ScanComputer(SqliteConnection connection, Dictionary<string, string> settings, bool directoryListed)
    {
        Execute(connection, "create table if not exists Computer (ComputerName, Domain, CurrentUser, OperatingSystem, OSVersion, OSArchitecture, ProcessorCount, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError, ScanTime)");
        Execute(connection, "delete from Computer");
        var currentUser = $@"{Environment.UserDomainName}\{Environment.UserName}";
        // Without the directory scanner the agent passes the names it cached for its last user; with it, the
        // look-up of the user's names fails and the row records why.
        var cached = !directoryListed && settings.TryGetValue("CurrentUser", out var cachedUser) && cachedUser == currentUser;
        string Cached(string name) => cached && settings.TryGetValue(name, out var value) ? value : null;
        Execute(connection, "insert into Computer values (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11)",
            Environment.MachineName,
            IPGlobalProperties.GetIPGlobalProperties().DomainName,
            currentUser,
            RuntimeInformation.OSDescription,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            Environment.ProcessorCount,
            Cached("ADFirstName"),
            Cached("ADLastName"),
            Cached("ADDisplayName"),
            directoryListed ? NoDirectory : null,
            DateTime.Now.ToString("s"));
    }

    static void ScanNetworkAdapters(SqliteConnection connection)
    {
        Execute(connection, "create table if not exists NetworkAdapters (Name, Description, AdapterType, Status, MacAddress, IPAddresses)");
        Execute(connection, "delete from NetworkAdapters");
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            var addresses = adapter.GetIPProperties().UnicastAddresses.Select(item => item.Address.ToString());
            Execute(connection, "insert into NetworkAdapters values (@0, @1, @2, @3, @4, @5)",
                adapter.Name,
                adapter.Description,
                adapter.NetworkInterfaceType.ToString(),
                adapter.OperationalStatus.ToString(),
                string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(item => item.ToString("X2"))),
                string.Join(", ", addresses));
        }
    }

    static List<object[]> Query(SqliteConnection connection, string sql)
    {
        var rows = new List<object[]>();
        using (var command = new SqliteCommand(sql, connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row.Select(item => item is DBNull ? null : item).ToArray());
            }
        }
        return rows;
    }

    static void Execute(SqliteConnection connection, string sql, params object[] args)
    {
        using (var command = new SqliteCommand(sql, connection))
        {
            for (var index = 0; index < args.Length; index++)
            {
                command.Parameters.AddWithValue($"@{index}", args[index] ?? DBNull.Value);
            }
            command.ExecuteNonQuery();
        }
    }

    static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        Console.WriteLine(line);
        File.AppendAllText(_logFile, line + Environment.NewLine);
    }
}
