using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

/// <summary>One thing that can be added to a support upload.</summary>
public interface ISupportDatabaseItem
{
    /// <summary>The item has something to upload now.</summary>
    bool CanUpload { get; }

    string Caption { get; }

    /// <summary>Adds the item's files to the package.</summary>
    Task ExecuteAsync(ISupportDatabaseProcessor processor);
}
