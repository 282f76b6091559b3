using System;
using QuabeNix.Adaptation.Providers;

namespace QuabeNix.Data;

/// <summary>What describes an application database: its file name, versions and how settings are encrypted.</summary>
public interface IDatabaseSchemaInfo
{
    /// <summary>The key the settings values are encrypted with.</summary>
    string ApplicationEncryptionKey { get; }

    /// <summary>The version recorded in the database after an update.</summary>
    Version ApplicationVersion { get; }

    /// <summary>The application version a database written by this schema requires (recorded as RequiredVersion).</summary>
    Version MinimumVersion { get; }

    /// <summary>The database file's name, e.g. Agent.db.</summary>
    string FileName { get; }

    DatabaseEncryptionMethod EncryptionMethod { get; }
}
