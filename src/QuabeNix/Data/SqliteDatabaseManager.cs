namespace QuabeNix.Data;

public class SqliteDatabaseManager : DatabaseManager
{
    public string FileName { get; }
}
