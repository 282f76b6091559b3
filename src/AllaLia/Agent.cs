/*
 * Holds the agent's runtime state and handles installing, upgrading and removing the agent as a
 * Windows service and Windows Installer product. AgentProgram builds its queues and server
 * configuration on first use, reading the configuration from the agent database. ApplyConfigFile
 * compares a config file with that configuration; when it differs, it saves the file, reloads the
 * cached configuration and restarts the service. AgentInstaller uses AgentProgram's agent ID to
 * check uninstall requests and calls its ApplyConfigFile during debug installs. Upgrades put an
 * installer from a URL or supplied bytes into a temp file and run it, while uninstalls look up the
 * product code under the registry Uninstall keys and pass it to msiexec.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using QuabeNix.Cloud;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.ZALVOTOInventory.Diagnostics;
using QuabeNix.Threading;
using Microsoft.Win32;

namespace QuabeNix.AllaLia;

[UsedImplicitly]
internal sealed class AgentProgram : IAgentProgram {
    /// <summary>
    /// The queues are wrapped in OnDemand, so each is created on its first read through the public
    /// properties rather than at construction.
    /// </summary>
    [NotNull]
    private readonly OnDemand<IAgentInboundMessageQueue> _inboundMessageQueue;

    [NotNull]
    private readonly OnDemand<IAgentOutboundMessageQueue> _outboundMessageQueue;

    /// <summary>
    /// Built from the database on first read and replaced through RefreshWith after a new config is
    /// saved, so later reads of Server and AgentId return the saved values.
    /// </summary>
    private readonly OnDemand<IServerConfig> _server;

    private AgentProgram([NotNull] IAgentDataManager database,
                         [NotNull] IAgentPrivateKey privateKey,
                         [NotNull] OnDemand<IAgentInboundMessageQueue> inboundMessageQueue,
                         [NotNull] OnDemand<IAgentOutboundMessageQueue> outboundMessageQueue)
    {
        _inboundMessageQueue = inboundMessageQueue;
        _outboundMessageQueue = outboundMessageQueue;
        PrivateKey = privateKey;
        Database = database;

        _server = new OnDemand<IServerConfig>(CreateServerEndpoint);
    }

    /// <summary>
    /// Reading AgentId loads the server configuration from the database if it has not been loaded
    /// yet.
    /// </summary>
    public Guid AgentId => Server.AgentId;

    public IAgentDataManager Database { get; }

    public IAgentInboundMessageQueue InboundMessageQueue => _inboundMessageQueue.Value;

    public IAgentOutboundMessageQueue OutboundMessageQueue => _outboundMessageQueue.Value;

    public IRsaPrivateKey PrivateKey { get; }

    public IServerConfig Server => _server.Value;

    /// <summary>
    /// Compares the agent ID, server public key, port and host name from the file with the current
    /// configuration. When all four match, nothing is saved and the service is only started,
    /// waiting up to 30 seconds. Otherwise the file is saved and the cached configuration reloaded.
    /// If the service is installed, it is also set to start automatically and restarted.
    /// </summary>
    public void ApplyConfigFile(string fileName) {
        var agentConfig = AgentConfigFile.Open(fileName);

        if (Server.AgentId == agentConfig.AgentId &&
            Server.PublicKey.Equals(agentConfig.ServerPublicKey) &&
            Server.Port == agentConfig.ServerPort &&
            Server.HostName == agentConfig.ServerHostName)
        {
            // It's the same file
            ServiceManager.TryStart(Program.Info.AgentServiceName, TimeSpan.FromSeconds(30));
            return;
        }

        Database.SaveAgentConfig(agentConfig);

        // Must follow the save because ServerConfig reads its values from Database; refreshing
        // first would reload the old values.
        _server.RefreshWith(new ServerConfig(Database));

        if (ServiceManager.IsInstalled(Program.Info.AgentServiceName, null)) {
            Console.WriteLine(@"Restarting agent service");
            ServiceManager.SetServiceAutoStart(Program.Info.AgentServiceName, null);
            // Stop comes before start, and each waits at most 30 seconds, so an existing service
            // process is replaced rather than left running.
            ServiceManager.TryStop(Program.Info.AgentServiceName, TimeSpan.FromSeconds(30));
            ServiceManager.TryStart(Program.Info.AgentServiceName, TimeSpan.FromSeconds(30));
        }
    }

    private IServerConfig CreateServerEndpoint() => new ServerConfig(Database);
}

[UsedImplicitly]
internal sealed class AgentInstaller : IAgentInstaller {
    private const string AgentExecutablePath64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

    private const string AgentExecutablePath32 =
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

    [NotNull]
    private readonly IAgentProgram AgentProgram;

    private AgentInstaller([NotNull] IAgentProgram agentProgram) {AgentProgram = agentProgram;}

    /// <summary>
    /// Logs the current and target versions, then runs the downloaded or supplied installer with
    /// the /s argument.
    /// </summary>
    public async Task DownloadAndInstallAsync(string downloadUrl, ImmutableArray<byte> bytes, Version newVersion) {
        Log.Current.Info(InventoryEventIds.Agent.Upgrading,
            @$"Upgrading agent from {AppInfo.Entry.Version} to {newVersion}");

        await DownloadAndRunInstallerAsync(downloadUrl, bytes, "/s");
    }

    /// <summary>
    /// The request carries this agent's own ID, so the ID check in the request overload passes; the
    /// reinstall-time check still applies.
    /// </summary>
    public Task UninstallAsync() =>
        UninstallAsync(new AgentUninstallRequest(AgentProgram.AgentId));

    /// <summary>
    /// Does nothing outside debug builds. It removes the installed product and the service first.
    /// Only when a config file name is given does it copy the build output, skipping .tmp files,
    /// into a separate Debug folder under Program Files (x86). It then registers the service to run
    /// AllaLia.exe from that folder, applies the config and starts the service. Any exception is
    /// logged and not rethrown.
    /// </summary>
    public void InstallDebug([CanBeNull] string configFileName) {
        try {
            if (!AppInfo.IsDebug)
                return;

            UninstallApplication(Program.Info.AgentProductName);
            ServiceManager.TryStop(Program.Info.AgentServiceName, TimeSpan.FromSeconds(30));
            ServiceManager.Uninstall(Program.Info.AgentServiceName, null);

            var debugDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                AppInfo.Entry.CompanyName,
                AppInfo.Entry.ProductName + " Debug");

            if (configFileName.IsNotEmpty()) {
                Directory.CreateDirectory(debugDir);

                foreach (var file in Directory.GetFiles(AppInfo.Entry.AssemblyDirectory)) {
                    if (Path.GetExtension(file) == ".tmp")
                        continue;

                    var destination = Path.Combine(debugDir, Path.GetFileName(file));
                    // The existing copy is deleted first; File.Copy with overwrite then writes the
                    // new file.
                    FileSystem.TryDeleteFile(destination);
                    File.Copy(file, destination, true);
                }

                ServiceManager.Install(Program.Info.AgentServiceName,
                    Program.Info.AgentProductName,
                    Path.Combine(debugDir, "AllaLia.exe").SurroundWithQuotes() + " service",
                    string.Empty,
                    null);

                // The service is installed by this point, so ApplyConfigFile either only starts it
                // (unchanged config) or sets it to start automatically and restarts it (changed
                // config).
                AgentProgram.ApplyConfigFile(configFileName);

                ServiceManager.TryStart(Program.Info.AgentServiceName, TimeSpan.FromSeconds(30));
            }
        } catch (Exception ex) {
            Log.Current.Error(ex);
        }
    }

    /// <summary>
    /// Rejects the request when its agent ID differs from this agent's. It also rejects it when the
    /// registry Installed time is later than the request's Created time, so a request sent before a
    /// reinstall cannot remove the newer install. Otherwise it finds the product code and runs
    /// msiexec silently with no restart, waiting for the process to exit. Rejections and other
    /// failures are logged as warnings and not rethrown.
    /// </summary>
    public async Task UninstallAsync([NotNull] AgentUninstallRequest uninstall) {
        try {
            uninstall.ThrowOnArgumentIsNull(nameof(uninstall));

            if (uninstall.AgentId != AgentProgram.AgentId)
                throw new AgentInstallException("Uninstall request contains wrong agent ID.") {
                    Data = {
                        { "Message AgentId", uninstall.AgentId },
                        { "Current AgentId", AgentProgram.AgentId }
                    }
                };

            // If the Installed key is more recent than the uninstall message,
            //   do not uninstall
            string registryPath;

            if (QuabeNix.SystemInfo.Is64Bit)
                registryPath = QuabeNix.AppInfo.Entry.ProductRegistryPathWow6432LocalMachine;
            else
                registryPath = AppInfo.Entry.ProductRegistryPathLocalMachine;

            // When no date is read, the reinstall check below is skipped. For example, an install
            // five minutes after the request was created causes a rejection.
            var installed = Registry.GetValue(registryPath, "Installed", string.Empty).AsString().AsDateTime0().AsUniversalTime();

            if (installed.HasValue && installed.Value > uninstall.Created)
                throw new AgentInstallException("Cannot uninstall, the Agent was reinstalled after the request was sent.") {
                    Data = { { "Installed", installed }, { "Created", uninstall.Created } }
                };

            // Guid.Empty means the product was not found; the :B format puts braces around the
            // GUID for the /x switch.
            var agentServiceGuid = FindAgentUninstallGuid();

            if (agentServiceGuid != Guid.Empty) {
                await Process.Start("msiexec.exe", $"/norestart /qn /x{agentServiceGuid:B}").GetExitWaitHandle().AsTask();
                return;
            }

            throw new AgentInstallException(AppInfo.Entry.ProductName + " is not installed");
        } catch (Exception ex) {
            Log.Current.Warning(ex);
        }
    }

    /// <summary>
    /// Gets the installer file, then runs it with a Timeout of 120 on a thread-pool thread. Any
    /// exception is wrapped in AgentInstallException. The newest AllaLiaInstaller* file in %temp%,
    /// if there is one, is attached with its name and its last 10 lines.
    /// </summary>
    private static async Task DownloadAndRunInstallerAsync(string downloadUrl,
                                                           ImmutableArray<byte> bytes,
                                                           string parameters) {
        try {
            var installer = await DownloadInstallerAsync(downloadUrl, bytes);

            var process = new Executable(installer, parameters) { Timeout = 120 };
            await Task.Run(() => process.Run());

            throw new TimeoutException {
                Data = { { "ExitCode", process.ExitCode }, { "AllData", process.AllData } }
            };
        } catch (Exception ex) {
            ex = new AgentInstallException("Agent installer failed to finish, check for AllaLiaInstall.log in %temp%", ex);

            var logFile
                = new DirectoryInfo(Environment.ExpandEnvironmentVariables(@"%temp%"))
                    .GetFiles("AllaLiaInstaller*.*")
                    .OrderBy((item) => item.LastWriteTimeUtc).LastOrDefault();

            if (logFile != null) {
                ex.Data["LogFileName"] = logFile.FullName;
                ex.Data["LogFileFooter"] = FileSystem.ReadLines(logFile).Reverse().Take(10).Reverse().JoinLines();
            }

            throw ex;
        }
    }

    /// <summary>
    /// A non-empty URL takes priority: the file is downloaded with client settings from the
    /// resolved cloud service, and the bytes are ignored. Without a URL, the bytes are written, and
    /// empty bytes throw. A fresh GUID in the file name keeps repeated upgrades from reusing one
    /// path.
    /// </summary>
    private static async Task<string> DownloadInstallerAsync(string downloadUrl, ImmutableArray<byte> bytes) {
        var fileName = Path.Combine(TempFolder.User.Process.Name, $@"AgentInstaller_{Guid.NewGuid()}.exe");

        if (downloadUrl.IsNotEmpty())
            using (var client = new WebClient()) {
                Program.Info.Resolve<IPublicZALVOTOCloud>().PrepareClient(client);
                await client.DownloadFileTaskAsync(new Uri(downloadUrl), fileName);
                return fileName;
            }

        if (bytes.IsEmpty)
            throw new FileNotFoundException("AgentInstaller.exe not found to download from server");

        using var file = File.OpenWrite(fileName);
        await file.WriteFullBufferAsync(bytes);

        return fileName;
    }

    // Search the Registry for our uninstall GUID
    private static Guid FindAgentUninstallGuid(string rootPath) {
        var result = Guid.Empty;

        // A missing root key returns Guid.Empty.
        using (var subKey = Registry.LocalMachine.OpenSubKey(rootPath)) {
            if (subKey == null)
                return result;

            // Only subkeys named as GUIDs are checked. The loop continues after a match, so when
            // several DisplayName values equal the product name, the last one enumerated is
            // returned.
            foreach (var uninstallKeyName in subKey.GetSubKeyNames()) {
                if (!Guid.TryParse(uninstallKeyName, out var guidMatch))
                    continue;

                using (var uninstall = subKey.OpenSubKey(uninstallKeyName)) {
                    if (uninstall == null)
                        return result;

                    if (uninstall.GetValue("DisplayName", "") as string != AppInfo.Entry.ProductName)
                        continue;

                    result = guidMatch;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the Wow6432Node Uninstall key first, then the native one. Only if both miss does it
    /// repeat both with Wow64 file-system redirection turned off, restoring it in finally even when
    /// a lookup throws.
    /// </summary>
    private static Guid FindAgentUninstallGuid() {
        var agentGuid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

        if (agentGuid != Guid.Empty)
            return agentGuid;

        agentGuid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

        if (agentGuid != Guid.Empty)
            return agentGuid;

        var oldState = IntPtr.Zero;
        QuabeNix.Win32.Win32.Wow64DisableWow64FsRedirection(ref oldState);

        try {
            agentGuid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");

            if (agentGuid != Guid.Empty)
                return agentGuid;

            agentGuid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            return agentGuid;
        } finally {
            QuabeNix.Win32.Win32.Wow64RevertWow64FsRedirection(oldState);
        }
    }

    public void Uninstall() {
    }

    /// <summary>
    /// Debug builds only. On a 64-bit OS it searches the Wow6432Node Uninstall key. It runs msiexec
    /// with a progress UI and no restart for the first GUID-named entry whose DisplayName matches,
    /// and blocks until msiexec exits. With no match, nothing is run.
    /// </summary>
    private void UninstallApplication(string applicationName) {
        if (!AppInfo.IsDebug)
            return;

        var installKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        if (Environment.Is64BitOperatingSystem)
            installKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        using (var subKey = Registry.LocalMachine.OpenSubKey(installKey)) {
            foreach (var uninstallKeyName in Assertion.NotNull(subKey).GetSubKeyNames()) {
                if (!Guid.TryParse(uninstallKeyName, out var guidMatch))
                    continue;

                using (var uninstall = subKey.OpenSubKey(uninstallKeyName)) {
                    if (uninstall.GetStringValue("DisplayName", "") != applicationName)
                        continue;

#pragma warning disable CA5135
                    var process = Assertion.NotNull(Process.Start("msiexec.exe", $@"/norestart /passive /x{guidMatch:B}"));
#pragma warning restore CA5135
                    process.WaitForExit();

                    return;
                }
            }
        }
    }
}
