using System.IO;
using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

public interface ISupportDatabaseProcessor
{
    Task AddFileAsync(FileInfo file);
}
