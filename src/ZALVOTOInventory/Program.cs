/*
 * Installs, reinstalls, uninstalls or extracts an agent MSI package embedded in this executable,
 * as chosen by command-line switches. Main first stops the agent service and parses the switches.
 * It then either uninstalls, extracts the MSI, or writes the MSI to a folder under %windir% and
 * runs msiexec on it. Before an unattended or configured install, any installed agent is removed
 * using the uninstall GUID found by matching DisplayName under the registry's Uninstall keys.
 * After msiexec succeeds, the agent executable registered under App Paths is launched with either
 * "start" or a config path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using System.ServiceProcess;

namespace QuabeNix.ZALVOTOInventory
{
    internal static class Program
    {
        #region Constants

        /// <summary>
        /// App Paths key whose default value holds the agent executable path; Registry.GetValue
        /// with a null value name reads that default value.
        /// </summary>
        private const string AgentExecutablePath64 =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

        /// <summary>
        /// The same App Paths entry under Wow6432Node, where 32-bit registrations appear on 64-bit
        /// Windows. Every lookup tries this one before the native entry.
        /// </summary>
        private const string AgentExecutablePath32 =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

        /// <summary>
        /// Compared with != against DisplayName, so the match is exact and case-sensitive.
        /// </summary>
        private const string ApplicationName = "ZALVOTO Inventory Agent";
        /// <summary>
        /// Matched case-insensitively against service names in StopService, and also used there as
        /// the process name to kill.
        /// </summary>
        private const string ServiceName = "AllaLia";

        #endregion

        /// <summary>
        /// Searches both Uninstall roots, the Wow6432Node one first. If neither yields a match, it
        /// repeats the same two searches with WOW64 file system redirection turned off for this
        /// thread. Returns Guid.Empty when nothing matches.
        /// </summary>
        private static Guid FindAgentUninstallGuid()
        {
            var guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty)
            {
                return guid;
            }

            guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty)
            {
                return guid;
            }

            // Receives the token that Wow64RevertWow64FsRedirection needs. The finally block
            // restores redirection even when a search returns or throws.
            IntPtr wow64Value = IntPtr.Zero;
            Wow64DisableWow64FsRedirection(ref wow64Value);

            try
            {
                guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                if (guid != Guid.Empty)
                {
                    return guid;
                }

                guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

                return guid;
            }
            finally
            {
                Wow64RevertWow64FsRedirection(wow64Value);
            }
        }

        /// <summary>
        /// Scans one Uninstall key for a subkey whose name parses as a GUID and whose DisplayName
        /// equals ApplicationName, and returns the first such GUID. A missing root key gives
        /// Guid.Empty.
        /// </summary>
        private static Guid FindAgentUninstallGuid(string rootPath)
        {
            using (var uninstallHive = Registry.LocalMachine.OpenSubKey(rootPath))
            {
                if (uninstallHive != null)
                {
                    foreach (var subkeyName in uninstallHive.GetSubKeyNames())
                    {
                        // Entries whose names are not GUIDs cannot be passed to msiexec /x as
                        // product codes, so they are skipped.
                        if (!Guid.TryParse(subkeyName, out var guid))
                        {
                            continue;
                        }

                        using (var entryKey = uninstallHive.OpenSubKey(subkeyName))
                        {
                            if (entryKey == null)
                            {
                                continue;
                            }

                            // A missing DisplayName defaults to "", and a non-string value becomes
                            // null through "as", so neither matches.
                            var appDisplayNameValue = entryKey.GetValue("DisplayName", "") as string;

                            if (appDisplayNameValue != ApplicationName)
                            {
                                continue;
                            }

                            return guid;
                        }
                    }
                }
            }

            return Guid.Empty;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// Returns 0 on success, on help, after /uninstall and after extraction. Returns 1 when
        /// msiexec cannot be started or any step in the try block throws.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Runs before argument parsing, so every invocation, help included, first asks the
            // agent service to stop and kills its processes.
            StopService();

            // nextConfig and nextExtract record that the following plain argument is the value of
            // /config or /x.
            var nextConfig = false;
            var configFile = "";
            var silent = false;
            var passive = false;
            var extractMsi = "";
            var nextExtract = false;
            var uninstallFirst = false;

            // Switches match case-insensitively. Any other argument fills a pending /config or /x
            // value, or is ignored. For example, "/s /config a.xml" sets silent and sets
            // configFile to "a.xml". A switch placed right after /config leaves it waiting for the
            // next plain argument.
            foreach (var arg in args)
            {
                switch (arg.ToUpperInvariant())
                {
                    case "/?":
                    case "-?":
                    case "-H":
                    case "--HELP":
                    case "HELP":
                        // Help ends the run at once, so switches after it are never read.
                        ShowHelp();
                        return 0;
                    case "/S":
                    case "-S":
                        silent = true;
                        continue;
                    case "/P":
                    case "-P":
                        passive = true;
                        continue;
                    case "/X":
                    case "-X":
                        nextExtract = true;
                        continue;
                    case "/CONFIG":
                    case "-CONFIG":
                        nextConfig = true;
                        continue;

                    case "/UNINSTALL":
                    case "-UNINSTALL":
                        uninstallFirst = true;
                        continue;
                }

                // If both /config and /x are pending, the config value is filled first and the /x
                // value comes from the next plain argument.
                if (nextConfig)
                {
                    configFile = arg;
                    nextConfig = false;
                }
                else if (nextExtract)
                {
                    extractMsi = arg;
                    nextExtract = false;
                }
            }

            try
            {
                // /uninstall takes precedence over every other switch and returns 0 whether or not
                // an agent was found.
                if (uninstallFirst)
                {
                    UninstallExistingAgent();
                    return 0;
                }

                // No config file given: look for one beside the executable
                if (string.IsNullOrEmpty(configFile))
                {
                    // Candidates are *.Config.xml files in the folder of the entry executable; the
                    // first one that exists is used.
                    var directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                    var files = Directory.GetFiles(directory ?? "", "*.Config.xml");

                    if (directory != null && Directory.Exists(directory))
                        foreach (var file in files)
                        {
                            var configFilePath = Path.Combine(directory, file);
                            if (File.Exists(configFilePath))
                            {
                                configFile = configFilePath;
                                break;
                            }

                            // Tried only when the path built from the executable's folder does not
                            // exist.
                            configFilePath = Path.Combine(Directory.GetCurrentDirectory(), file);
                            if (File.Exists(configFilePath))
                            {
                                configFile = configFilePath;
                                break;
                            }
                        }
                }


                // A given or discovered config path is made absolute, so the agent command line
                // later gets a full path. It must also exist, or the catch block reports the
                // failure.
                if (!string.IsNullOrEmpty(configFile))
                {
                    configFile = Path.GetFullPath(configFile);
                    if (!File.Exists(configFile))
                    {
                        throw new FileNotFoundException("File not found: " + configFile, configFile);
                    }
                }

                // Extraction writes the embedded MSI to the given path and returns without
                // installing. Only the parent directory must already exist.
                if (!string.IsNullOrEmpty(extractMsi))
                {
                    extractMsi = Path.GetFullPath(extractMsi);
                    if (!Directory.Exists(Path.GetDirectoryName(extractMsi)))
                    {
                        throw new DirectoryNotFoundException("Directory not found: " + extractMsi);
                    }

                    SaveMsi(extractMsi);
                    return 0;
                }
                

                // Silent installs, passive installs and installs with a config remove any
                // installed agent first; a plain interactive install goes straight to msiexec.
                if (silent || passive || !string.IsNullOrEmpty(configFile))
                {
                    Log.Info("Uninstalling Agent if present before continuing");
                    string result = UninstallExistingAgent() ? "Uninstalled" : "Not found";
                    Log.Info("Agent " + result + ". Continuing install");
                }

                var fileVersionInfo =
                    FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                // The MSI is written under %windir%\Downloaded
                // Installations\<company>\<product>\<version>, with the three names taken from
                // this executable's version resource.
                var tmpPath = Environment.ExpandEnvironmentVariables(Path.Combine("%windir%", "Downloaded Installations", fileVersionInfo.CompanyName, fileVersionInfo.ProductName, fileVersionInfo.ProductVersion));
                Directory.CreateDirectory(tmpPath);

                // Deletes any existing file at path\name and returns that path. When deletion
                // fails, it tries name_1, name_2 and so on with the same extension. A failure at
                // name_6 rethrows, so at most seven names are tried. For example, a locked x.msi
                // leads to x_1.msi.
                string EnsureFilesDoNotExist(string path, string name)
                {
                    string msiFileName = Path.Combine(path, name);
                    var msiFilePath = msiFileName;
                    for (var i = 0; ; )
                    {
                        try
                        {
                            if (File.Exists(msiFilePath))
                            {
                                File.Delete(msiFilePath);
                            }
                            break;
                        }
                        catch
                        {
                            if (i > 5)
                            {
                                throw;
                            }

                            var extension = Path.GetExtension(msiFileName);
                            msiFilePath = Path.Combine(path,
                                Path.GetFileNameWithoutExtension(msiFileName) + $"_{++i}" + extension);
                        }
                    }

                    return msiFilePath;
                }

                var msiPath = EnsureFilesDoNotExist(tmpPath, "AllaLia.msi");
                // The msiexec log goes to the %temp% folder, following the same collision rule.
                var logFilePath = EnsureFilesDoNotExist(Environment.ExpandEnvironmentVariables("%temp%"), "AllaLiaInstall.log");

                Log.Info($@"Msi path='{msiPath}'
Log path='{logFilePath}'");

                SaveMsi(msiPath);

                var msiExePath = Environment.ExpandEnvironmentVariables(@"%systemroot%\system32\msiexec.exe");

                // With both /s and /p, /qn (no UI) wins over /passive (progress bar only). With
                // neither, msiexec shows its full UI.
                var quiet = "";
                if (silent)
                {
                    quiet = "/qn";
                }
                else if (passive)
                {
                    quiet = "/passive";
                }

                // Produces, for example: /i "C:\Windows\Downloaded Installations\...\AllaLia.msi"
                // /qn /log "...\AllaLiaInstall.log". The quotes keep paths with spaces intact.
                var process = Process.Start(new ProcessStartInfo(
                    msiExePath,
                    "/i \"" + msiPath + "\" " + quiet + " /log \"" + logFilePath +
                    "\""));

                // Process.Start can return null without throwing; this is reported as failure.
                if (process == null)
                {
                    return 1;
                }

                // Blocks until msiexec finishes; only exit code 0 leads to starting the agent.
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    // The agent gets "start" as its argument, or -config followed by the quoted
                    // absolute config path when one was found.
                    var config = "start";
                    if (!string.IsNullOrEmpty(configFile))
                    {
                        config = "-config \"" + configFile + "\"";
                    }


                    // The agent path is read from App Paths, with the Wow6432Node entry first. If
                    // neither entry holds a string, nothing is launched.
                    var executablePath = Registry.GetValue(AgentExecutablePath32, null, null) as string ??
                                         Registry.GetValue(AgentExecutablePath64, null, null) as string;

                    if (!string.IsNullOrEmpty(executablePath))
                    {
                        // Runs the agent without a window and without shell execution, then waits,
                        // so the installer exits only after that agent command returns.
                        process = Process.Start
                        (
                            new ProcessStartInfo(
                                executablePath,
                                config)
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            }
                        );

                        process?.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged to the event log, shown to the user unless the install is
                // silent or passive, and reported as exit code 1.
                Log.Error(ex);
                if (!silent && !passive)
                    MessageBox.Show(ex.Message, "ZALVOTO Inventory Agent Installer", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Copies the embedded MSI manifest resource into file; File.Create overwrites any existing
        /// file.
        /// </summary>
        private static void SaveMsi(string file)
        {
            using (var resource = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("QuabeNix.ZALVOTOInventory.Properties.Agent.msi"))
            using (var output = File.Create(file))
            {
                if (resource == null)
                {
                    return;
                }
                resource.CopyTo(output);
            }
        }

        /// <summary>
        /// Lists the switches in a message box. The parser also accepts the "-" form of each
        /// switch, plus -?, -h, --help and help.
        /// </summary>
        private static void ShowHelp()
        {
            MessageBox.Show(@"Options:
/s - Install silently
/p - Install passively
/config - Apply new config file
/uninstall - Uninstall
/x - file.msi - Extract msi file", "ZALVOTO Inventory Agent Installer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns true when an uninstall was run through either App Paths entry. The native entry
        /// is tried only when the Wow6432Node one leads to no uninstall.
        /// </summary>
        private static bool UninstallExistingAgent()
        {
            if (Run(AgentExecutablePath32))
            {
                return true;
            }

            return Run(AgentExecutablePath64);
        }

        /// <summary>
        /// An uninstall runs only when the App Paths key has a default value and a matching
        /// Uninstall GUID exists. A true result means msiexec was launched and waited for; its exit
        /// code is not checked.
        /// </summary>
        private static bool Run(string path)
        {
            var agentPath = Registry.GetValue(path, null, null);
            if (agentPath != null)
            {
                var guid = FindAgentUninstallGuid();
                if (guid != Guid.Empty)
                {
                    StopService();

                    const string filename = "cmd.exe";
                    // {0:B} formats the GUID with braces, for example
                    // {01234567-89ab-cdef-0123-456789abcdef}, the form msiexec /x takes as a
                    // product code. The /qn and /norestart switches suppress UI and reboot. "start
                    // /Wait" makes cmd wait for msiexec, so WaitForExit below covers the whole
                    // removal.
                    var arguments = string.Format("/c start /min /b /Wait msiexec.exe /norestart /qn /x {0:B}", guid);
                    Log.Info($"Process.Start {filename} {arguments}");
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = filename;
                        p.StartInfo.Arguments = arguments;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        p.WaitForExit();
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Extension method that ends a process and swallows any exception from Kill, such as for a
        /// process that has already exited; a null process is a no-op.
        /// </summary>
        public static void SafeKill(this Process process)
        {
            try
            {
                process?.Kill();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Requests a stop of the agent service when it exists and can stop, without waiting for
        /// the Stopped state. It then kills every process with the service's name. It never throws;
        /// failures become event log warnings.
        /// </summary>
        private static void StopService()
        {
            try
            {
                var service = ServiceController.GetServices()
                    .SingleOrDefault(item => item.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

                if (service != null)
                {
                    try
                    {
                        if (service.Status != ServiceControllerStatus.Stopped && service.CanStop)
                        {
                            service.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                    }

                    // Killing runs whenever the service exists, even if Stop failed or the service
                    // was already stopped.
                    var processes = Process.GetProcessesByName(ServiceName);
                    foreach (var p in processes)
                    {
                        p.SafeKill();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
    }
}
