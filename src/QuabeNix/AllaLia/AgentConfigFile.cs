using System;
using QuabeNix.Data;

namespace QuabeNix.AllaLia;

public sealed class AgentConfigFile
{
    public Guid AgentId { get; }
    public string ServerHostName { get; }
    public int ServerPort { get; }
    public IRsaPublicKey ServerPublicKey { get; }
    public static AgentConfigFile Open(string fileName) => throw new NotSupportedException();
}
