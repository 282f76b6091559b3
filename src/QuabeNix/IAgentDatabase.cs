using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix;

/// <summary>
/// Gives the agent's SQLite database settings and opens connections to it.
/// </summary>
public interface IAgentDatabase
{
    ISqliteDatabaseConfig Config { get; }
    ISqliteConnection Connect();
}
