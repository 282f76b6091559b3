using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using QuabeNix.Data;

namespace QuabeNix.AllaLia;

/// <summary>
/// An agent config file (*.Config.xml):
/// <code>
/// &lt;AgentConfig&gt;
///   &lt;AgentId&gt;guid, or empty for a new id&lt;/AgentId&gt;
///   &lt;ServerHostName&gt;host&lt;/ServerHostName&gt;
///   &lt;ServerPort&gt;port&lt;/ServerPort&gt;
///   &lt;ServerPublicKey&gt;&lt;RSAKeyValue&gt;...&lt;/RSAKeyValue&gt;&lt;/ServerPublicKey&gt;
/// &lt;/AgentConfig&gt;
/// </code>
/// </summary>
public sealed class AgentConfigFile
{
    private AgentConfigFile(Guid agentId, string serverHostName, int serverPort, IRsaPublicKey serverPublicKey)
    {
        AgentId = agentId;
        ServerHostName = serverHostName;
        ServerPort = serverPort;
        ServerPublicKey = serverPublicKey;
    }

    /// <summary>Guid.Empty when the file gives none.</summary>
    public Guid AgentId { get; }

    public string ServerHostName { get; }

    public int ServerPort { get; }

    public IRsaPublicKey ServerPublicKey { get; }

    /// <summary>Reads the file; throws when it is missing or not a complete agent config.</summary>
    public static AgentConfigFile Open(string fileName)
    {
        var root = XDocument.Load(fileName).Root;
        if (root.Name != "AgentConfig")
            throw new InvalidDataException($"{fileName} is not an agent config file (root element {root.Name}).");

        XElement Required(string name) =>
            root.Element(name) ?? throw new InvalidDataException($"{fileName} has no {name} element.");

        var agentId = (string)root.Element("AgentId");
        return new AgentConfigFile(
            agentId.IsEmpty() ? Guid.Empty : Guid.Parse(agentId),
            Required("ServerHostName").Value,
            int.Parse(Required("ServerPort").Value, CultureInfo.InvariantCulture),
            new RsaPublicKey(Required("ServerPublicKey").Element("RSAKeyValue") ?? throw new InvalidDataException($"{fileName} has no server RSAKeyValue.")));
    }
}
