using System.IO;

namespace QuabeNix.Data;

public interface ISqliteDatabaseConfig
{
    /// <summary>
    /// The SQLite file every connection opens; it may not exist yet.
    /// </summary>
    FileInfo DatabaseFile { get; }
}
