/*
 * Entry point and maintenance routines for the agent executable. Main reads the first argument as
 * a mode and dispatches to one of these: running as a service, starting the service, applying a
 * config file, a debug install, uninstalling, or uploading the support database. Any other mode
 * returns -1 in release builds and runs the server in a console in debug builds. The upgrade path
 * first downloads or writes an installer to a temp file, then runs it silently. Uninstalling
 * checks the request against the current config and install time before running msiexec on the
 * product's MSI code found in the registry. The shared Config, queues and Server are static and
 * created when the class is first used.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Cloud;
using QuabeNix.Commands;
using QuabeNix.Diagnostics;
using QuabeNix.SupportDatabase;
using QuabeNix.Threading;
using Microsoft.Win32;

namespace QuabeNix.ZALVOTOInventory
{
    static class Program
    {
        /// <summary>
        /// App Paths keys for the agent executable. UninstallAgent only checks whether they exist,
        /// as a sign that the product is installed.
        /// </summary>
        const string AgentExecutablePath64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";
        const string AgentExecutablePath32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe";

        static IPublicZALVOTOCloud PublicZALVOTOCloud;

        public static IInventoryProgramInfo Info
        {
            get { return InventoryProgramInfo.Root; }
        }
        public static QAInfo QA { get; } = new QAInfo();

        [NotNull]
        public static CurrentAgentConfig Config { get; private set; } = CurrentAgentConfig.Open();
        public static OutboundMessageQueue OutboundQueue { get; } = new OutboundMessageQueue();
        public static InboundMessageQueue InboundQueue { get; } = new InboundMessageQueue();
        public static AgentPrivateKey PrivateKey { get; set; } = AgentPrivateKey.Create();
        public static Server Server { get; } = new Server(Config);
        static string CrashLogFileName;

        /// <summary>
        /// Skipped while the server is stopping. Otherwise the installer is run with "/s".
        /// </summary>
        public static async Task DownloadAndInstallAsync(string downloadUrl, byte[] bytes, Version newVersion)
        {
            if (Server.IsStopping) return;

            Log.Current.Info($"Upgrading agent from {AppInfo.Entry.Version} to {newVersion}");
            await DownloadAndRunInstallerAsync(downloadUrl, bytes, "/s");
        }

        /// <summary>
        /// Either downloadUrl or the supplied bytes provide the installer, which then runs with a
        /// 120-second timeout. Every path through this method ends in an exception.
        /// </summary>
        static async Task DownloadAndRunInstallerAsync(string downloadUrl, byte[] stream, string parameters)
        {
            try
            {
                var fileName = await DownloadInstallerAsync(downloadUrl, stream);
                var process = new Diagnostics.Executable(fileName, parameters)
                {
                    Timeout = 120
                };
                await Task.Run(() => process.Run());
                // Once the installer run returns, whatever its exit code, this exception carries
                // the exit code and output into the catch below, which wraps it.
                throw new TimeoutException() { Data = { ["ExitCode"] = process.ExitCode, ["AllData"] = process.AllData } };
            }
            catch (Exception ex)
            {
                ex = new Agent.AgentInstallException("Agent installer failed to finish, check for AllaLiaInstall.log in %temp%", ex);
                // Attaches the newest AllaLiaInstaller* file from %temp%, by last write time, plus
                // its last ten lines, so the installer's own log travels with the error.
                var lastFile = new DirectoryInfo(Environment.ExpandEnvironmentVariables(@"%temp%")).GetFiles(@"AllaLiaInstaller*.*").OrderBy(item => item.LastWriteTimeUtc).LastOrDefault();
                if (lastFile != null)
                {
                    ex.Data["LogFileName"] = lastFile.FullName;
                    ex.Data["LogFileFooter"] = FileSystem.ReadLines(lastFile).Reverse().Take(10).Reverse().JoinLines();
                }

                throw ex;
            }
        }

        /// <summary>
        /// A non-empty URL takes priority and is downloaded with a client prepared by the cloud
        /// object. The byte array is used only when there is no URL, and a null array means no
        /// installer is available. Each call writes a file with a new GUID in its name, so
        /// downloads never overwrite each other.
        /// </summary>
        static async Task<string> DownloadInstallerAsync(string downloadUrl, byte[] bytes)
        {
            var fileName = Path.Combine(TempFolder.User.Process.Name, $"AgentInstaller_{Guid.NewGuid()}.exe");
            if (downloadUrl.IsNotEmpty())
            {
                using (var client = new System.Net.WebClient())
                {
                    PublicZALVOTOCloud.PrepareClient(client);
                    await client.DownloadFileTaskAsync(new Uri(downloadUrl), fileName);
                }
                return fileName;
            }

            if (bytes == null) throw new FileNotFoundException("AgentInstaller.exe not found to download from server");
            using (var file = File.OpenWrite(fileName))
            {
                await file.WriteFullBufferAsync(bytes);
            }
            return fileName;
        }

        /// <summary>
        /// Searches the 32-bit uninstall hive first, then the native one. If both return
        /// Guid.Empty, it disables WOW64 file-system redirection for the thread and repeats the
        /// same two lookups.
        /// </summary>
        static Guid FindAgentUninstallGuid()
        {
            var guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty) return guid;
            guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty) return guid;
            var oldValue = IntPtr.Zero;
            Win32.Wow64DisableWow64FsRedirection(ref oldValue);
            guid = FindAgentUninstallGuid(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            if (guid != Guid.Empty) return guid;
            guid = FindAgentUninstallGuid(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            return guid;
        }
        /// <summary>
        /// Scans subkeys whose names parse as GUIDs, looking for a DisplayName equal to the product
        /// name. If several match, the last one enumerated wins. A missing root key returns
        /// Guid.Empty. A GUID subkey that cannot be opened stops the scan and returns what was
        /// found so far.
        /// </summary>
        static Guid FindAgentUninstallGuid(string rootPath)
        {
            var guid = Guid.Empty;
            using (var rootKey = Registry.LocalMachine.OpenSubKey(rootPath))
            {
                if (rootKey == null) return guid;
                foreach (var subKeyName in rootKey.GetSubKeyNames())
                {
                    Guid subKeyGuid;
                    if (Guid.TryParse(subKeyName, out subKeyGuid))
                    {
                        using (var subKey = rootKey.OpenSubKey(subKeyName))
                        {
                            if (subKey == null) return guid;
                            var displayName = subKey.GetValue("DisplayName", "") as string;
                            if (displayName == AppInfo.Entry.ProductName)
                            {
                                guid = subKeyGuid;
                            }
                        }
                    }
                }
            }
            return guid;
        }

        static int Main(string[] args)
        {
            // Release builds return -1 for unknown or unusable modes, so nothing starts. Debug
            // builds run the server in the console instead.
            int RunDefault()
            {
                if (AppInfo.IsNotDebug) return -1;
                return Server.StartInConsole();
            }
            try
            {
                var mode = args.Length > 0 ? args[0] : string.Empty;
                var parameter1 = args.Length > 1 ? args[1] : null;
                // A mode such as "/Service", "-service" or "SERVICE" becomes "service", because
                // leading slashes and dashes are trimmed and the text is lowercased.
                switch (mode.TrimStart('/', '-').ToLowerInvariant())
                {
                    case "":
                        // With no arguments, release builds start as a Windows service and debug
                        // builds run in the console.
                        if (AppInfo.IsDebug) return RunDefault();
                        AgentService.Start();
                        break;
                    case "service":
                        AgentService.Start();
                        break;
                    case "start":
                        ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(60));
                        break;
                    case "config":
                        // "config" with no existing file path falls back to the default behaviour
                        // instead of failing.
                        if (parameter1.IsNotEmpty() && FileSystem.SafeFileExists(parameter1))
                        {
                            ProcessConfigFile(parameter1);
                            break;
                        }
                        return RunDefault();
                    case "debuginstall":
                        if (!AppInfo.IsDebug) return RunDefault();
                        ExecuteDebugInstall(parameter1);
                        break;
                    case "uninstall":
                        ExecuteUninstall();
                        break;
                    case "senddatabase":
                        ExecuteSendDatabase(parameter1);
                        break;
                    default:
                        return RunDefault();
                }

                // Returns 0 on every handled path, including after a logged exception. Only
                // RunDefault can give a different exit code.
                return 0;
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Current.Error(ex);
                }
                catch (Exception) { /* Ignore logging failures causing program to fail. */}
                return 0;
            }
            finally
            {
                if (AppInfo.IsDebug && Debugger.IsAttached)
                {
                    Console.WriteLine("Press any key to close...");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Upload from the command line. A missing code prints the error and returns. In QA mode, a
        /// code other than the QA test code prints help text but the upload still goes ahead.
        /// </summary>
        static void ExecuteSendDatabase(string code)
        {
            if (code.IsEmpty())
            {
                Console.WriteLine(SharedStrings.Error_Support_Code_Is_Required_to_Upload);
                Console.WriteLine();
                return;
            }
            if (AppInfo.IsQAMode && !code.EqualsIgnoreCaseOrdinal(SupportDatabase.UploadSupportDatabase.QATestCode))
            {
                Console.WriteLine(SupportDatabase.UploadSupportDatabase.GetQATestModeHelpText());
            }
            Console.WriteLine("The following files will be uploaded to ZALVOTO.com:");
            // Lists only items marked CanUpload, before the upload starts.
            foreach (var item in UploadSupportDatabase.GetSupportItems()
                .Where(item => item.CanUpload))
            {
                Console.WriteLine("\t" + item.Caption);
            }
            // Progress text is padded to the console width and begins with a carriage return, so
            // each update overwrites the same line.
            var task = UploadSupportDatabase.ExecuteAsync(code, (progress) =>
            {
                Console.Write("\r    " + progress.PadRight(Console.WindowWidth - 5));
            }, CancellationToken.None);
            // The spinner runs until the task completes. Reading Result afterwards therefore does
            // not block, but it does rethrow any exception from the task, which Main then logs.
            CommandLineCommand.DrawSpinnerUntilComplete(() => !task.IsCompleted);
            var results = task.Result;
            // Blanks the progress line before the result is written.
            Console.WriteLine("\r" + " ".Repeat(Console.WindowWidth-2) + "\r");
            if (results.Success)
            {
                Console.WriteLine("Success");
                if (results.TicketLink.IsNotEmpty())
                {
                    Console.WriteLine(results.TicketLink);
                }
            }
            else
            {
                if (results.IsCanceled)
                {
                    Console.WriteLine("Upload cancelled");
                }
                else
                {
                    Console.WriteLine(SharedStrings.Error_Database_Upload_Failed);
                    if (results.Error.IsNotEmpty)
                    {
                        Log.Current.Error(results.Error);
                        Console.WriteLine("\t"+results.Error.Message);
                    }
                }

                // Whenever a failed or cancelled upload still produced a zip file, its path is
                // printed so the user can send it by other means.
                if (results.ZipFileName.IsNotEmpty())
                {
                    Console.WriteLine(SharedStrings.Prompt_Database_Upload_Please_Send_Following_Files);
                    Console.WriteLine("\t"+results.ZipFileName);
                }
            }
        }

        /// <summary>
        /// Reloads Config from disk. It then removes a stored IsExternal flag that has no matching
        /// IsExternalError setting, since AgentClientConnection writes and clears those two
        /// settings together.
        /// </summary>
        public static void OpenConfig()
        {
            Config = CurrentAgentConfig.Open();
            using (var connection = (DatabaseManager.Current).Connect())
            {
                if (!connection.QueryBoolean("select 1 from Settings where name = 'IsExternalError'")
                    && connection.QueryBoolean("select 1 from Settings where name = 'IsExternal'"))
                {
                    connection.Execute("delete from Settings where name = 'IsExternal'");
                }
            }
        }

        /// <summary>
        /// Errors from the checks below are logged as a warning report and never thrown, so a
        /// rejected or failed uninstall leaves the caller running.
        /// </summary>
        public static void UninstallAgent([NotNull]Agent.AgentUninstallRequest uninstall)
        {
            // A path only counts as installed when its registry key has a default value. The MSI
            // product code then comes from FindAgentUninstallGuid whichever path matched, and
            // msiexec removes it quietly without a restart, with the GUID formatted in braces by
            // the B specifier.
            bool Run(string path)
            {
                if (Registry.GetValue(path, null, null) != null)
                {
                    var guid = FindAgentUninstallGuid();
                    if (guid != Guid.Empty)
                    {
                        Process.Start("msiexec.exe", $"/norestart /qn /x{guid:B}")?.WaitForExit();
                        return true;
                    }
                }

                return false;
            }
            try
            {
                uninstall.ThrowOnArgumentIsNull(nameof(uninstall));
                // Rejects requests meant for another agent. Both IDs go into the exception data.
                if (uninstall.AgentId != Config.AgentId)
                {
                    throw new Agent.AgentInstallException($"Uninstall request contains wrong agent ID.")
                    {
                        Data =
                        {
                            ["Message AgentId"] = uninstall.AgentId,
                            ["Current AgentId"] = Config.AgentId
                        }
                    };
                }

                var productKeyPath = AppInfo.Entry.ProductRegistryPathLocalMachine;
                // On 64-bit systems the product key under Wow6432Node is read instead.
                if (SystemInfo.Is64Bit)
                {
                    productKeyPath = AppInfo.Entry.ProductRegistryPathWow6432LocalMachine;
                }
                var installedOn = Registry.GetValue(productKeyPath, "Installed", string.Empty).AsString().AsDateTime0().AsUniversalTime();
                // Suppose the request was created before the recorded install time, for example a
                // request from yesterday against a reinstall done today. It is then refused, so a
                // stale uninstall cannot remove a fresh installation. A missing Installed value
                // skips this check.
                if (installedOn.HasValue && installedOn.Value > uninstall.Created)
                {
                    throw new Agent.AgentInstallException($"Cannot uninstall, the Agent was reinstalled after the request was sent.")
                    {
                        Data =
                        {
                            ["Installed"] = installedOn,
                            ["Created"] = uninstall.Created
                        }
                    };
                }

                // The 32-bit App Paths key is tried first. Run(AgentExecutablePath64) runs only if
                // that one does not lead to an uninstall.
                if (Run(AgentExecutablePath32) || Run(AgentExecutablePath64))
                {
                    return;
                }

                throw new Agent.AgentInstallException($"{AppInfo.Entry.ProductName} is not installed");
            }
            catch (Exception ex)
            {
                Log.Current.Warning(Log.GetErrorReport(ex));
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only into DEBUG
        /// builds. It uninstalls the first GUID-named entry whose DisplayName matches, showing
        /// msiexec progress, and stops.
        /// </summary>
        [Conditional("DEBUG")]
        static void UninstallApplication(string applicationName)
        {
            var uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            if (Environment.Is64BitOperatingSystem) uninstallPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            using (var rootKey = Registry.LocalMachine.OpenSubKey(uninstallPath))
            {
                foreach (var subKeyName in rootKey.AssertNotNull().GetSubKeyNames())
                {
                    Guid subKeyGuid;
                    if (Guid.TryParse(subKeyName, out subKeyGuid))
                    {
                        using (var subKey = rootKey.OpenSubKey(subKeyName))
                        {
                            if (subKey.GetStringValue("DisplayName") == applicationName)
                            {
                                Process.Start("msiexec.exe", $"/norestart /passive /x{subKeyGuid:B}").AssertNotNull().WaitForExit();
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a config file. An invalid file raises FormatException, which is logged together
        /// with any other error instead of being thrown.
        /// </summary>
        static void ProcessConfigFile([NotNull]string configFileName)
        {
            try
            {
                var newConfig = new CurrentAgentConfig(configFileName);
                if (newConfig.IsValid)
                {
                    Server.InitializeDatabase();
                    // If the agent ID, host, port and server public key all match the current
                    // config, nothing is saved. The service is only started.
                    if (Config != null
                        && Config.AgentId == newConfig.AgentId
                        && Config.ServerHostName == newConfig.ServerHostName
                        && Config.ServerPort == newConfig.ServerPort
                        && Config.ServerPublicKey.ToString() == newConfig.ServerPublicKey.ToString())
                    {
                        // if config as already been set, make sure the service is running
                        ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                    }
                    else
                    {
                        newConfig.Save();
                        Console.WriteLine("Configuration complete");
                        // After saving a changed config, an installed service is set to auto-start
                        // and then stopped and started, so that it picks up the new settings.
                        if (ServiceManager.IsInstalled(Info.AgentServiceName))
                        {
                            Console.WriteLine("Restarting agent service");
                            ServiceManager.SetServiceAutoStart(Info.AgentServiceName);
                            ServiceManager.TryStop(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                            ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                        }
                    }
                }
                else
                {
                    throw new FormatException("Config file is not valid");
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
                return;
            }
        }

        /// <summary>
        /// Debug-only helper. In every debug run it stops and uninstalls the agent service.
        /// Reinstalling happens only when a config file name is given.
        /// </summary>
        static void ExecuteDebugInstall([CanBeNull]string configFileName)
        {
            try
            {
                if (AppInfo.IsNotDebug) return;
                ServiceManager.TryStop(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                ServiceManager.Uninstall(Info.AgentServiceName);
                var debugProgramFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    AppInfo.Entry.CompanyName, $"{AppInfo.Entry.ProductName} Debug");
                if (configFileName.IsNotEmpty())
                {
                    Directory.CreateDirectory(debugProgramFolder);
                    // Copies every file from the running assembly's folder except .tmp files,
                    // overwriting older copies.
                    foreach (var path in Directory.GetFiles(AppInfo.Entry.AssemblyDirectory))
                    {
                        if (Path.GetExtension(path) != ".tmp")
                        {
                            File.Copy(path, Path.Combine(debugProgramFolder, Path.GetFileName(path)), true);
                        }
                    }
                    // The service command line passes "service", which Main handles by starting
                    // AgentService. The executable path is quoted because it contains spaces.
                    ServiceManager.Install(Info.AgentServiceName, Info.AgentProductName, String.Concat('\"', Path.Combine(debugProgramFolder, "AllaLia.exe"), "\" service"));
                    ProcessConfigFile(configFileName);
                    ServiceManager.TryStart(Info.AgentServiceName, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
                return;
            }
        }

        static void ExecuteUninstall()
        {
            try
            {
                // Builds an uninstall request for the agent's own ID, so the ID check in
                // UninstallAgent passes.
                UninstallAgent(new Agent.AgentUninstallRequest(Config.AgentId));
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
        }

        /// <summary>
        /// Passes the exception and message to ProgramInfo together with this program's crash log
        /// file name.
        /// </summary>
        internal static void TryLogLastWillAndTestament(Exception ex, string message)
        {
            ProgramInfo.TryLogLastWillAndTestament(ex, message, CrashLogFileName);
        }
    }
}
