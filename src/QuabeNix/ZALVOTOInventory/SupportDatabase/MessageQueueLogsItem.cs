using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeNix.SupportDatabase;

namespace QuabeNix.ZALVOTOInventory.SupportDatabase;

/// <summary>The agent's message queues: every file under the MessageQueues folder beside the database.</summary>
public sealed class MessageQueueLogsItem : ISupportDatabaseItem
{
    private readonly DirectoryInfo _folder =
        new(Path.Combine(QuabeNix.DatabaseManager.Current.Config.DatabaseFile.Directory.Assert().FullName, "MessageQueues"));

    private FileInfo[] Files => _folder.GetFiles("*", SearchOption.AllDirectories);

    public bool CanUpload
    {
        get
        {
            _folder.Refresh();
            return _folder.Exists && Files.Any();
        }
    }

    public string Caption => "Message queues (" + _folder.Name + ")";

    public Task ExecuteAsync(ISupportDatabaseProcessor processor) => Task.WhenAll(Files.Select(processor.AddFileAsync));
}
