using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Diagnostics;
using QuabeNix.Serialization;

namespace QuabeNix.Agent;

/// <summary>
/// The bundles of one queue, one file each under the database's MessageQueues folder, named so
/// that the oldest sorts first. A bundle handed out stays on disk, marked in progress, until it
/// is removed or released.
/// </summary>
internal sealed class MessageQueueFolder
{
    // Tick stamps of the file names, unique within the process so that the order is kept.
    private static long _lastTicks;

    private readonly IAgentDatabase Database;

    private readonly string Name;

    private readonly Dictionary<IBundledMessage, FileInfo> InProgress = new Dictionary<IBundledMessage, FileInfo>();

    public MessageQueueFolder(IAgentDatabase database, string name)
    {
        Database = database;
        Name = name;
    }

    // Built on first use: the queues are created before the database is initialised.
    private string FolderName => Path.Combine(Database.Config.DatabaseFile.DirectoryName, "MessageQueues", Name);

    private DirectoryInfo Folder => Directory.CreateDirectory(FolderName);

    /// <summary>True while a bundle is queued, in progress or not.</summary>
    public bool HasMessages => Directory.Exists(FolderName) && Directory.EnumerateFiles(FolderName, "*.msg").Any();

    public void Add(IBundledMessage message)
    {
        lock (InProgress)
        {
            long ticks;
            lock (typeof(MessageQueueFolder))
                ticks = _lastTicks = Math.Max(DateTime.UtcNow.Ticks, _lastTicks + 1);
            var guid = (message as BundledMessage)?.MessageGuid ?? Guid.NewGuid();
            File.WriteAllBytes(Path.Combine(Folder.FullName, $"{ticks:D19}_{guid:N}.msg"), new Streamer().Serialize(message));
        }
    }

    /// <summary>The oldest bundle not in progress (for the agent, when given), now marked in progress; null when none.</summary>
    public IBundledMessage Take(Guid? agentId)
    {
        lock (InProgress)
        {
            var entry = ReadPending().FirstOrDefault(e => agentId == null || e.Message.AgentId == agentId);
            if (entry.Message != null)
                InProgress.Add(entry.Message, entry.File);
            return entry.Message;
        }
    }

    public IReadOnlyList<IBundledMessage> InProgressMessages
    {
        get
        {
            lock (InProgress)
                return InProgress.Keys.ToList();
        }
    }

    /// <summary>The bundle leaves the queue.</summary>
    public void Remove(IBundledMessage message)
    {
        lock (InProgress)
        {
            if (InProgress.TryGetValue(message, out var file))
            {
                InProgress.Remove(message);
                file.Delete();
            }
        }
    }

    /// <summary>The bundle stays queued and is handed out again.</summary>
    public void Release(IBundledMessage message)
    {
        lock (InProgress)
            InProgress.Remove(message);
    }

    /// <summary>Removes the pending bundles that match; returns them.</summary>
    public IReadOnlyList<BundledMessage> RemovePending(Func<BundledMessage, bool> match)
    {
        lock (InProgress)
        {
            var removed = ReadPending().Where(e => match(e.Message)).ToList();
            removed.ForEach(e => e.File.Delete());
            return removed.Select(e => e.Message).ToList();
        }
    }

    private IEnumerable<(FileInfo File, BundledMessage Message)> ReadPending()
    {
        var busy = new HashSet<string>(InProgress.Values.Select(f => f.FullName));
        foreach (var file in Folder.GetFiles("*.msg").OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            if (busy.Contains(file.FullName))
                continue;

            BundledMessage message;
            try
            {
                message = Streamer.Deserialize<BundledMessage>(File.ReadAllBytes(file.FullName), false);
            }
            catch (Exception ex)
            {
                // A file that cannot be read back (cut short by a power loss) would block the queue.
                Log.Current.Warning(new IOException($"Dropped the unreadable queued message {file.FullName}", ex));
                file.Delete();
                continue;
            }

            yield return (file, message);
        }
    }
}
