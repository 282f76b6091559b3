using System;
using System.Diagnostics.Eventing.Reader;

namespace QuabeNix.Diagnostics;

/// <summary>Queries of the Windows event log.</summary>
public static class EventLogHelper
{
    // Kernel-General event 12 ("The operating system started") is written at every boot.
    private const string BootQuery = "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12]]";

    /// <summary>The time (local) of the newest boot event in the System log; false when there is none.</summary>
    public static bool TryGetLocalBootUpTimeFromEventLog(out DateTime bootTime)
    {
        var query = new EventLogQuery("System", PathType.LogName, BootQuery) { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        using var record = reader.ReadEvent();
        bootTime = record?.TimeCreated ?? default;
        return record?.TimeCreated != null;
    }
}
