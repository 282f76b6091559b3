using System;

namespace QuabeNix.Data;

public interface IDatabaseSchema : IDatabaseSchemaInfo
{
    /// <summary>
    /// Called before PostInitialize with the last recorded version, 0.0 when new.
    /// </summary>
    void Initialize(Version oldVersion);
    void PostInitialize(Version oldVersion);
}
