/*
 * Writes messages and exception details to the Windows Application event log under a fixed source
 * name. Error and Warning first flatten an exception chain to text. Each write opens and disposes
 * its own EventLog.
 */
using System;
using System.Diagnostics;
using System.Text;

// ReSharper disable once CheckNamespace
namespace QuabeNix.ZALVOTOInventory;

public static class Log
{
    public static void Error(Exception ex)
    {
        Write(EventLogEntryType.Error, SerializeError(ex));
    }

    public static void Info(string message)
    {
        Write(EventLogEntryType.Information, message);
    }

    private static string SerializeError(Exception err)
    {
        var sb = new StringBuilder(5000);
        SerializeError(sb, err);
        return sb.ToString();
    }

    /// <summary>
    /// Appends the message, each Data entry as "key = value", and the stack trace. It then recurses
    /// into every inner exception of an AggregateException, or into the single InnerException
    /// otherwise. A null exception ends the recursion.
    /// </summary>
    private static void SerializeError(StringBuilder msg, Exception err)
    {
        if (err == null) return;
        msg.AppendLine(err.Message);
        foreach (var key in err.Data.Keys)
        {
            msg.AppendLine($"{key} = {err.Data[key]}");
        }
        msg.AppendLine(err.StackTrace);

        if (err is AggregateException ex)
        {
            foreach (var e in ex.InnerExceptions)
            {
                SerializeError(msg, e);
            }
        }
        else
        {
            SerializeError(msg, err.InnerException);
        }
    }

    public static void Warning(Exception ex)
    {
        Write(EventLogEntryType.Warning, SerializeError(ex));
    }

    private static void Write(EventLogEntryType type, string message)
    {
        using EventLog eventLog = new EventLog("Application")
        {
            Source = "ZALVOTO Inventory Agent"
        };
        eventLog.WriteEntry(message, type);
    }
}
