namespace QuabeNix.Data;

public interface ITargetDatabaseConfig : ISqliteDatabaseConfig
{
    /// <summary>
    /// True when the database records a newer RequiredVersion than this application.
    /// </summary>
    bool ApplicationRequiresUpgrade { get; }
    void ThrowIfApplicationRequiresUpgrade();
    void VerifyWriteAccessToDatabaseDirectory();
}
