using System.IO;

namespace QuabeNix.Agent;

/// <summary>
/// Asks the agent to contact the server now: Triggered is published whenever the file
/// Agent.trigger in the product's data folder is created or written (e.g. `touch` it).
/// </summary>
public static class AgentFileWatchTrigger
{
    public const string FileName = "Agent.trigger";

    private static readonly FileSystemWatcher Watcher;

    static AgentFileWatchTrigger()
    {
        var folder = Directory.CreateDirectory(AppInfo.Entry.ProductCommonAppDataFolder);
        Watcher = new FileSystemWatcher(folder.FullName, FileName);
        Watcher.Created += (sender, e) => Triggered.Publish();
        Watcher.Changed += (sender, e) => Triggered.Publish();
        Watcher.EnableRaisingEvents = true;
    }

    public static EventPublisher Triggered { get; } = new EventPublisher();
}
