// Stand-in for the cloud agent API at http://localhost:5555/ (see AgentApi.cs). Started with
// `mono AgentApiSite.exe [folder] [--heartbeat hh:mm:ss]`; it keeps its key pair and writes the
// agent config file for `AllaLia.exe config <file>` in the folder (default: the current one),
// then reads typed commands from stdin until `quit`.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using QuabeNix.AllaLia;
using QuabeNix.Agent;
using QuabeNix.Data;

namespace QuabeNix.Stubs.AgentApiSite;

internal static class Program
{
    private static long _scans = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

    private static int Main(string[] args)
    {
        var heartbeatAt = Array.IndexOf(args, "--heartbeat");
        var heartbeat = heartbeatAt >= 0 ? TimeSpan.Parse(args[heartbeatAt + 1]) : TimeSpan.FromMinutes(1);
        var folder = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--") && (heartbeatAt < 0 || a != args[heartbeatAt + 1])) ?? ".");
        Directory.CreateDirectory(folder);

        var key = ServerKey.LoadOrCreate(Path.Combine(folder, "AgentApiSite.ServerKey.xml"));
        var configFile = Path.Combine(folder, "AgentApiSite.Config.xml");
        var agentId = WriteConfigFile(configFile, key.PublicKey);

        using var site = new AgentApi(key, heartbeat, Console.Out);
        site.Received += (agent, message) =>
        {
            if (message is DeployWithAgentResponse response)
                lock (Console.Out)
                    Console.WriteLine("  deploy output:" + Environment.NewLine + "  " + Deploy.Output(response).Replace("\n", "\n  "));
        };
        site.Start();

        Console.WriteLine($"Agent API stand-in listening on {AgentApi.Url}");
        Console.WriteLine($"Agent config file: {configFile}");
        Console.WriteLine($"  agent id {agentId}; apply it with: mono AllaLia.exe config \"{configFile}\"");
        Console.WriteLine($"  answers with HeartbeatInterval {heartbeat}");
        Console.WriteLine("Commands: abort | scan <file.db> | uninstall | deploy <command line> | quit");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "quit":
                    case "exit":
                        return 0;
                    case "abort":
                        var withdrawn = site.Withdraw<AgentUninstallRequest>();
                        Queued(site.Queue(new AgentUninstallAbort()), "AgentUninstallAbort", $"withdrew {withdrawn} uninstall request(s)");
                        break;
                    case "uninstall":
                        Queued(site.Queue(new AgentUninstallRequest(agentId)), "AgentUninstallRequest", $"for agent {agentId}");
                        break;
                    case "scan" when words.Length == 2:
                        var scan = new AgentScanRequest(new ComputerScanId(Interlocked.Increment(ref _scans)), Compression.CompressToGzip(File.ReadAllBytes(words[1])));
                        Queued(site.Queue(scan), "AgentScanRequest", words[1]);
                        break;
                    case "deploy" when words.Length == 2:
                        Queued(site.Queue(Deploy.Request(words[1])), "DeployWithAgentRequest", words[1]);
                        break;
                    default:
                        Console.WriteLine("Commands: abort | scan <file.db> | uninstall | deploy <command line> | quit");
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{words[0]} failed: {ex.Message}");
            }
        }

        // Without a console (stdin at its end) the site keeps answering until it is stopped.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void Queued(Guid guid, string name, string detail)
    {
        Console.WriteLine($"queued {name} {guid} ({detail})");
        // Ask the agent on this machine to post now rather than at its next heartbeat.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuabeNix", "ZALVOTO Inventory Agent");
        if (Directory.Exists(folder))
        {
            File.WriteAllText(Path.Combine(folder, AgentFileWatchTrigger.FileName), DateTime.Now.ToString("o"));
            Console.WriteLine($"  touched {AgentFileWatchTrigger.FileName} so the agent posts now");
        }
    }

    /// <summary>
    /// Writes the agent config file: this site's public key, the internal server on this machine
    /// at a port nothing listens on (so the agent falls back to this site), and the agent id of an
    /// existing file or a new one. Returns the agent id.
    /// </summary>
    private static Guid WriteConfigFile(string fileName, IRsaPublicKey serverPublicKey)
    {
        var agentId = File.Exists(fileName) ? AgentConfigFile.Open(fileName).AgentId : Guid.NewGuid();
        var port = File.Exists(fileName) ? AgentConfigFile.Open(fileName).ServerPort : FreePort();
        new XElement("AgentConfig",
            new XElement("AgentId", agentId),
            new XElement("ServerHostName", "localhost"),
            new XElement("ServerPort", port),
            new XElement("ServerPublicKey", serverPublicKey.ToXml())).Save(fileName);
        return agentId;
    }

    /// <summary>A port nothing listens on: one the system just handed out and took back.</summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
