namespace QuabeNix.Data;

/// <summary>The application database manager as the container hands it out (DatabaseManager.Current).</summary>
public interface IDatabaseManager
{
}
