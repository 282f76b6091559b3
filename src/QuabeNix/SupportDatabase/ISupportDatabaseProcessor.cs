using System.IO;
using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

/// <summary>Collects files into the support package.</summary>
public interface ISupportDatabaseProcessor
{
    /// <summary>Copies the file into the package; safe to call concurrently.</summary>
    Task AddFileAsync(FileInfo file);
}
