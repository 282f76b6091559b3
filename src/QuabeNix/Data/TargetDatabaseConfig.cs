using System;
using System.IO;

namespace QuabeNix.Data;

public sealed class TargetDatabaseConfig : ITargetDatabaseConfig
{
    public FileInfo DatabaseFile { get; }
    public bool ApplicationRequiresUpgrade { get; }
    public void ThrowIfApplicationRequiresUpgrade() => throw new NotSupportedException();
    public void VerifyWriteAccessToDatabaseDirectory() => throw new NotSupportedException();
}
