using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using QuabeNix.Data;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

// AgentInstaller.UninstallAsync against the registry Mono keeps (/etc/mono/registry) and a fake
// msiexec.exe on PATH that records its arguments. Every key and value written here is removed again.
public sealed class UninstallTests : IDisposable
{
    private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly Guid _agentId = Guid.NewGuid();
    private readonly Guid _productCode = Guid.NewGuid();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "UninstallTests-" + Guid.NewGuid().ToString("N"));
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly IAgentInstaller _installer;
    private readonly List<string> _createdKeys = new();
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _log = new();

    static UninstallTests() => ConfigTests.StartProgram();

    public UninstallTests()
    {
        Directory.CreateDirectory(_folder);
        var msiexec = Path.Combine(_folder, "msiexec.exe");
        File.WriteAllText(msiexec, "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/calls\"\n");
        Process.Start("chmod", "+x " + msiexec).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + _path);
        Console.SetOut(_log); // the log's console lines (a Mono process is a console run)

        _installer = (IAgentInstaller)Activator.CreateInstance(typeof(AgentInstaller), BindingFlags.NonPublic | BindingFlags.Instance,
            null, new object[] { new FakeAgentProgram(_agentId) }, null);
    }

    private string Calls => File.Exists(Path.Combine(_folder, "calls")) ? File.ReadAllText(Path.Combine(_folder, "calls")) : "";

    [Fact]
    public async Task Uninstall_RunsMsiexecOnTheAgentsUninstallEntry()
    {
        AddUninstallEntry();

        await _installer.UninstallAsync(new AgentUninstallRequest(_agentId));

        Assert.Equal($"/norestart /qn /x{_productCode:B}\n", Calls);
        Assert.DoesNotContain("Warning", _log.ToString());
    }

    [Fact]
    public async Task Uninstall_IsRefusedWhenTheAgentWasReinstalledAfterTheRequest()
    {
        AddUninstallEntry();
        var request = new AgentUninstallRequest(_agentId);
        SetInstalled(request.Created.AddMinutes(1).ToRoundTripString());

        await _installer.UninstallAsync(request);

        Assert.Equal("", Calls);
        Assert.Contains("reinstalled after the request was sent", _log.ToString());
    }

    [Fact]
    public async Task Uninstall_IsRefusedForAnotherAgent()
    {
        AddUninstallEntry();

        await _installer.UninstallAsync(new AgentUninstallRequest(Guid.NewGuid()));

        Assert.Equal("", Calls);
        Assert.Contains("wrong agent ID", _log.ToString());
    }

    [Fact]
    public async Task Uninstall_WithoutUninstallEntry_WarnsNotInstalled()
    {
        await _installer.UninstallAsync(new AgentUninstallRequest(_agentId));

        Assert.Equal("", Calls);
        Assert.Contains(AppInfo.Entry.ProductName + " is not installed", _log.ToString());
    }

    private void AddUninstallEntry()
    {
        using var entry = CreateKey(UninstallRoot + @"\" + _productCode.ToString("B"));
        entry.SetValue("DisplayName", AppInfo.Entry.ProductName);
    }

    private void SetInstalled(string value)
    {
        foreach (var path in new[] { AppInfo.Entry.ProductRegistryPathLocalMachine, AppInfo.Entry.ProductRegistryPathWow6432LocalMachine })
        {
            using var key = CreateKey(path.Substring(@"HKEY_LOCAL_MACHINE\".Length));
            key.SetValue("Installed", value);
        }
    }

    // Creates an HKLM key and remembers the topmost key that did not exist yet, for Dispose.
    private RegistryKey CreateKey(string path)
    {
        for (var parent = path; parent != "" && Registry.LocalMachine.OpenSubKey(parent) == null; parent = parent.Substring(0, Math.Max(0, parent.LastIndexOf('\\'))))
            _createdKeys.Add(parent);
        return Registry.LocalMachine.CreateSubKey(path);
    }

    public void Dispose()
    {
        Console.SetOut(_stdout);
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_folder, true);
        foreach (var key in _createdKeys)
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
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
