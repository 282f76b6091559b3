// Part of the cloud agent API stand-in: reads the scan file that comes back in an AgentScanResponse
// (alone or inside a heartbeat) the way the inventory server would, and prints what the scanner found.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.AllaLia;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Stubs.AgentApiSite;

internal static class ScanResult
{
    /// <summary>
    /// For a scan response or a heartbeat carrying one: the computer, its adapters and the scanners' errors
    /// from the scan file, then the scanner's output on a failure; otherwise null.
    /// </summary>
    public static string Describe(object message)
    {
        var response = (message as AgentHeartbeat)?.Scan ?? message as AgentScanResponse;
        if (response == null)
            return null;
        var lines = new List<string> { "scan of the agent's machine:" };
        if (response.Data?.Length > 0)
        {
            var file = Path.GetTempFileName();
            try
            {
                // The scanner leaves its result gzip-compressed; a failed run may leave the plain file.
                File.WriteAllBytes(file, Compression.IsGzipBytes(response.Data) ? Compression.DecompressFromGzip(response.Data) : response.Data);
                using var db = SqliteConnection.OpenFile(file, readOnly: true);
                lines.AddRange(Rows(db, "Computer", "ComputerName, CurrentUser, OperatingSystem").Select(row => $"computer {row}"));
                lines.AddRange(Rows(db, "NetworkAdapters", "Name, MacAddress, IPAddresses").Select(row => $"adapter {row}"));
                lines.AddRange(Rows(db, "Scanners", "Name, Error", "Error is not null").Select(row => $"scanner error {row}"));
            }
            catch (Exception ex)
            {
                lines.Add($"scan file unreadable: {ex.Message}");
            }
            finally
            {
                File.Delete(file);
            }
        }
        if (response.ScanError?.Data["AllData"] is string output)
        {
            lines.Add("scanner output:");
            lines.AddRange(output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => "  " + line.TrimEnd()));
        }
        return string.Join(Environment.NewLine + "  ", lines);
    }

    private static IEnumerable<string> Rows(SqliteConnection db, string table, string columns, string where = "1")
    {
        if (db.QueryString("select name from sqlite_master where type = 'table' and name = @0", table) == null)
            return Enumerable.Empty<string>();
        var names = columns.Split(',').Select(name => name.Trim()).ToArray();
        return db.Query($"select {columns} from {table} where {where}").Select(row => string.Join(" | ", names.Select(name => row[name].AsString()))).ToList();
    }
}
