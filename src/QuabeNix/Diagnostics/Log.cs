using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuabeNix.Diagnostics;

/// <summary>The process log: timestamped lines in Logs/ under the product's data folder, and on the console in a console run.</summary>
public static class Log
{
    public static ILog Current { get; } = new FileLog();

    /// <summary>The Logs folder under the product's data folder, created when asked for; null while the entry is unknown.</summary>
    internal static string Folder
    {
        get
        {
            var dataFolder = AppInfo.Entry?.ProductCommonAppDataFolder;
            if (dataFolder.IsEmpty())
            {
                return null;
            }

            var folder = Path.Combine(dataFolder, "Logs");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private sealed class FileLog : ILog
    {
        /// <summary>A console run. Mono answers UserInteractive false always, and has no service run: every Mono process is a console run.</summary>
        private static readonly bool ToConsole = Environment.UserInteractive || Type.GetType("Mono.Runtime") != null;

        private readonly object Lock = new();

        private string _fileName;

        public void Debug(EventId id, string message) => Write("Debug", id, message, null);

        public void Debug(Exception ex) => Write("Debug", null, null, ex);

        public void Error(Error error) => Write("Error", null, error.ToString(), null);

        public void Error(Exception ex) => Write("Error", null, null, ex);

        public void Error(Exception ex, string message) => Write("Error", null, message, ex);

        public void Info(EventId id, string message) => Write("Info", id, message, null);

        public void Info(Exception ex, string message) => Write("Info", null, message, ex);

        public void Info(string message) => Write("Info", null, message, null);

        public void Warning(EventId id, string message) => Write("Warning", id, message, null);

        public void Warning(Exception ex) => Write("Warning", null, null, ex);

        public void WarningOrDebug(bool warning, Exception ex) => Write(warning ? "Warning" : "Debug", null, null, ex);

        private void Write(string level, EventId id, string message, Exception ex)
        {
            var text = new StringBuilder();
            text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ').Append(level);
            if (id != null)
            {
                text.Append(" [").Append(id).Append(']');
            }

            text.Append(": ").Append(message);
            if (ex != null)
            {
                text.Append(message.IsEmpty() ? "" : Environment.NewLine).Append(QuabeNix.Error.Create(ex));
            }

            var line = text.ToString().TrimEnd() + Environment.NewLine;
            lock (Lock)
            {
                if (ToConsole)
                {
                    Console.Write(line);
                }

                try
                {
                    _fileName ??= Path.Combine(Folder, Path.GetFileNameWithoutExtension(AppInfo.Entry.AssemblyFileName) + ".log");
                    // Other processes of the agent (config mode) may write the same file.
                    using var stream = new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    var bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // No log file (folder not writable, entry not known yet): the console line is all.
                }
            }
        }
    }
}
