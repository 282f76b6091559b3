using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using QuabeNix.Data;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

// Uninstalling against the registry Mono keeps (/etc/mono/registry), with the msiexec stand-in on PATH. What a
// test adds or changes in the registry is undone; entries and values that others left are looked at, not assumed.
public sealed class UninstallTests : IDisposable
{
    private static readonly string[] UninstallRoots =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    private static readonly string StandIn = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/msiexec"));

    private static readonly string StandInLog = Path.Combine(StandIn, "bin/Debug/net48/msiexec.log");

    private readonly Guid _agentId = Guid.NewGuid();
    private readonly Guid _productCode = Guid.NewGuid();
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly long _logLength = File.Exists(StandInLog) ? new FileInfo(StandInLog).Length : 0;
    private readonly List<Action> _undo = new();
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _log = new();

    static UninstallTests() => ConfigTests.StartProgram();

    public UninstallTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(StandIn, "onpath") + Path.PathSeparator + _path);
        Console.SetOut(_log); // the log's console lines (a Mono process is a console run)
    }

    /// <summary>The arguments of each msiexec call since the test began.</summary>
    private string[] Calls
    {
        get
        {
            if (!File.Exists(StandInLog))
                return new string[0];
            using var log = File.OpenRead(StandInLog);
            log.Position = _logLength;
            return new StreamReader(log).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    [Fact]
    public async Task TheUninstallCommandRunsMsiexecOnTheAgentsEntry()
    {
        AddUninstallEntry();
        var entries = AgentEntries();

        // As Program's uninstall mode: the database initialised, the agent id read from it.
        await ConfigTests.StartProgramInfo().Resolve<IAgentInstaller>().UninstallAsync();

        AssertOneEntryUninstalled(entries);
    }

    [Fact]
    public void AnUninstallRequestOfTheServerRunsMsiexecOnTheAgentsEntry()
    {
        AddUninstallEntry();
        var entries = AgentEntries();
        var program = ConfigTests.StartProgram();

        program.InboundMessageQueue.Enqueue(new AgentUninstallRequest(program.AgentId));

        for (var i = 0; i < 300 && AgentEntries().Count == entries.Count; i++)
            Thread.Sleep(100);
        AssertOneEntryUninstalled(entries);
    }

    [Fact]
    public async Task Uninstall_IsRefusedWhenTheAgentWasReinstalledAfterTheRequest()
    {
        AddUninstallEntry();
        var request = new AgentUninstallRequest(_agentId);
        SetInstalled(request.Created.AddMinutes(1).ToRoundTripString());

        await Installer().UninstallAsync(request);

        Assert.Empty(Calls);
        Assert.Contains("reinstalled after the request was sent", _log.ToString());
    }

    [Fact]
    public async Task Uninstall_IsRefusedForAnotherAgent()
    {
        AddUninstallEntry();

        await Installer().UninstallAsync(new AgentUninstallRequest(Guid.NewGuid()));

        Assert.Empty(Calls);
        Assert.Contains("wrong agent ID", _log.ToString());
    }

    [Fact]
    public async Task Uninstall_WithoutUninstallEntry_WarnsNotInstalled()
    {
        // Entries of the agent that others left are set aside for the test.
        foreach (var path in AgentEntries())
            SetValue(path, "DisplayName", AppInfo.Entry.ProductName + " (set aside by UninstallTests)");

        await Installer().UninstallAsync(new AgentUninstallRequest(_agentId));

        Assert.Empty(Calls);
        Assert.Contains(AppInfo.Entry.ProductName + " is not installed", _log.ToString());
    }

    private void AssertOneEntryUninstalled(List<string> entries)
    {
        var call = Assert.Single(Calls);
        var entry = Assert.Single(entries, path => call == $"/norestart /qn /x{Code(path):B}");
        Assert.DoesNotContain(Code(entry), AgentEntries().Select(Code));
    }

    // AgentInstaller with an agent of the test's own id, for the rules that refuse an uninstall.
    private IAgentInstaller Installer() => (IAgentInstaller)Activator.CreateInstance(typeof(AgentInstaller),
        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new FakeAgentProgram(_agentId) }, null);

    /// <summary>The Uninstall entries (HKLM paths) named by a product code whose DisplayName is the agent's.</summary>
    private static List<string> AgentEntries() =>
        (from root in UninstallRoots
         let key = Registry.LocalMachine.OpenSubKey(root)
         where key != null
         from name in key.GetSubKeyNames()
         where Guid.TryParse(name, out _) && key.OpenSubKey(name)?.GetValue("DisplayName") as string == AppInfo.Entry.ProductName
         select root + @"\" + name).ToList();

    private static Guid Code(string entry) => Guid.Parse(entry.Substring(entry.LastIndexOf('\\') + 1));

    private void AddUninstallEntry() => SetValue(UninstallRoots[0] + @"\" + _productCode.ToString("B"), "DisplayName", AppInfo.Entry.ProductName);

    private void SetInstalled(string value)
    {
        foreach (var path in new[] { AppInfo.Entry.ProductRegistryPathLocalMachine, AppInfo.Entry.ProductRegistryPathWow6432LocalMachine })
            SetValue(path.Substring(@"HKEY_LOCAL_MACHINE\".Length), "Installed", value);
    }

    // Sets an HKLM value, creating its key; Dispose puts back the value and removes the keys that did not exist.
    private void SetValue(string path, string name, string value)
    {
        for (var parent = path; parent != "" && Registry.LocalMachine.OpenSubKey(parent) == null; parent = parent.Substring(0, Math.Max(0, parent.LastIndexOf('\\'))))
        {
            var created = parent;
            _undo.Add(() =>
            {
                // Mono keeps the keys this process opened: one the stand-in removed fails here.
                try { Registry.LocalMachine.DeleteSubKeyTree(created, false); } catch (IOException) { }
            });
        }

        using var key = Registry.LocalMachine.CreateSubKey(path);
        var old = key.GetValue(name);
        _undo.Add(() =>
        {
            using var restore = Registry.LocalMachine.OpenSubKey(path, true);
            if (old != null)
                restore?.SetValue(name, old);
            else
                restore?.DeleteValue(name, false);
        });
        key.SetValue(name, value);
    }

    public void Dispose()
    {
        Console.SetOut(_stdout);
        Environment.SetEnvironmentVariable("PATH", _path);
        foreach (var undo in Enumerable.Reverse(_undo))
            undo();
    }

    private sealed class FakeAgentProgram : IAgentProgram
    {
        public FakeAgentProgram(Guid agentId) => AgentId = agentId;

        public Guid AgentId { get; }
        public IAgentDataManager Database => throw new NotSupportedException();
        public IAgentInboundMessageQueue InboundMessageQueue => throw new NotSupportedException();
        public IAgentOutboundMessageQueue OutboundMessageQueue => throw new NotSupportedException();
        public IRsaPrivateKey PrivateKey => throw new NotSupportedException();
        public IServerConfig Server => throw new NotSupportedException();
        public void ApplyConfigFile(string fileName) => throw new NotSupportedException();
    }
}
