using System;
using System.IO;
using System.Security.Cryptography;
using QuabeNix.Targeting;
using Xunit;

// The agent's database and program info are one per process, as in the agent itself.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeNix.AllaLia.Tests;

public sealed class ConfigTests : IDisposable
{
    private readonly string _file = Path.GetTempFileName();

    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// The entry assembly is registered at most once per process, on first use. Every test shares
    /// the same program info, which is why parallel runs are disabled above.
    /// </summary>
    private static readonly Lazy<IProgramInfo> Registrar = new(ApplicationRegistrar.RegisterEntryAssembly<AllaLiaAssembly>);

    /// <summary>The program as Main joins it, its database initialised as the modes do; one per process as in the agent.</summary>
    internal static IProgramInfo StartProgramInfo()
    {
        // This runs on every start, so initialising an already initialised database again must be
        // harmless.
        Registrar.Value.Resolve<IAgentProgram>().Database.Initialize();
        return Registrar.Value;
    }

    internal static IAgentProgram StartProgram() => StartProgramInfo().Resolve<IAgentProgram>();

    private string WriteConfig(Guid agentId, string host, int port, string key)
    {
        // Guid.Empty becomes an empty AgentId element, which AnEmptyAgentIdGetsANewOne depends on.
        File.WriteAllText(_file, $"<AgentConfig><AgentId>{(agentId == Guid.Empty ? "" : agentId.ToString())}</AgentId>" +
                                 $"<ServerHostName>{host}</ServerHostName><ServerPort>{port}</ServerPort>" +
                                 $"<ServerPublicKey>{key}</ServerPublicKey></AgentConfig>");
        return _file;
    }

    /// <summary>
    /// This is only the public half, as XML text. A test compares it as a string with the stored
    /// key, so the key must come back as the same text.
    /// </summary>
    private static string NewKey() => new RSACryptoServiceProvider(1024).ToXmlString(false);

    [Fact]
    public void ConfigFileIsStoredAndReadBackThroughServerConfig()
    {
        var program = StartProgram();
        var agentId = Guid.NewGuid();
        var key = NewKey();

        program.ApplyConfigFile(WriteConfig(agentId, "inventory.local", 8739, key));

        // This is a fresh ServerConfig over the database, so the values come from storage and not
        // from the file.
        var server = new ServerConfig(StartProgram().Database);
        Assert.Equal(agentId, server.AgentId);
        Assert.Equal("inventory.local", server.HostName);
        Assert.Equal(8739, server.Port);
        Assert.Equal(key, server.PublicKey.ToString());
    }

    [Fact]
    public void TheSameFileTwiceWritesNothing()
    {
        var program = StartProgram();
        var file = WriteConfig(Guid.NewGuid(), "localhost", 8740, NewKey());
        program.ApplyConfigFile(file);
        var database = Data.SQLite.SqliteConnection.OpenFile(DatabaseManager.Current.Config.DatabaseFile);
        // Row ids change when a setting is deleted and added again or newly added, so an unchanged
        // list shows that no row was rewritten.
        var before = database.QueryString("select group_concat(rowid) from Settings");

        StartProgram().ApplyConfigFile(file);

        Assert.Equal(before, database.QueryString("select group_concat(rowid) from Settings"));
        database.Dispose();
    }

    [Fact]
    public void AnEmptyAgentIdGetsANewOne()
    {
        StartProgram().ApplyConfigFile(WriteConfig(Guid.Empty, "localhost", 8741, NewKey()));

        Assert.NotEqual(Guid.Empty, StartProgram().AgentId);
    }

    /// <summary>
    /// The first text is not well-formed XML. The second is well formed but has an empty AgentId
    /// and an empty public key.
    /// </summary>
    [Theory]
    [InlineData("<AgentConfig><ServerHostName>elsewhere</ServerHostName>")]
    [InlineData("<AgentConfig><AgentId/><ServerHostName>elsewhere</ServerHostName><ServerPort>1</ServerPort><ServerPublicKey/></AgentConfig>")]
    public void AMalformedFileIsRefusedAndTheStoredConfigStays(string text)
    {
        var program = StartProgram();
        var agentId = Guid.NewGuid();
        program.ApplyConfigFile(WriteConfig(agentId, "localhost", 8742, NewKey()));
        File.WriteAllText(_file, text);

        // The values from the earlier file must survive, so the file has to be refused before
        // anything is written.
        Assert.ThrowsAny<Exception>(() => StartProgram().ApplyConfigFile(_file));
        var stored = new ServerConfig(program.Database);
        Assert.Equal(agentId, stored.AgentId);
        Assert.Equal("localhost", stored.HostName);
        Assert.Equal(8742, stored.Port);
    }
}
