/*
 * Serves as the entry point of the agent executable and picks a mode from the command line. The
 * modes are: run as a Windows service, start the installed service, apply a config file, debug
 * install, uninstall, or upload support data. The first argument selects the mode, and the second
 * goes to modes that need it as a config file path or a support code. Modes that touch agent data
 * initialize the database first. In debug builds, an unknown or empty mode runs the agent service
 * in the console until Ctrl+C stops it.
 */
namespace QuabeNix.AllaLia
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using QuabeNix.Consoles;
    using Diagnostics;
    using AllaLia.SupportDatabase;
    using Targeting;
    using Threading.Tasks;

    internal static class Program
    {
        [NotNull]
        public static QAInfo QA { get; } = new QAInfo();

        [NotNull]
        public static IInventoryProgramInfo Info => InventoryProgramInfo.Root;

        private static int Main(string[] args)
        {
            try
            {
                var programInfo = ApplicationRegistrar.RegisterEntryAssembly<AllaLiaAssembly>();
                // Missing arguments give an empty mode and a null second argument.
                var mode = args.FirstOrDefault() ?? String.Empty;
                var configFile = args.Skip(1).FirstOrDefault();
                // Leading slashes and dashes are stripped and case is ignored. For example,
                // arguments '/Config a.xml' give mode 'config' and configFile 'a.xml', the same as
                // '-config a.xml'.
                switch (mode.TrimStart('/', '-').ToLowerInvariant())
                {
                    // With no arguments, release builds run as a service and debug builds fall
                    // through to the console host.
                    case "":
                        if (AppInfo.IsDebug)
                        {
                            goto default;
                        }

                        goto case "service";
                    case "service":
                        ServiceBase.Run((ServiceBase)programInfo.Resolve<IAgentService>());
                        return 0;
                    case "start":
                        ServiceManager.Start(Info.AgentServiceName, TimeSpan.FromSeconds(60), null, null);
                        return 0;
                    case "config":
                        // The heartbeat thread launches this mode for each config file it applies.
                        // A missing or nonexistent file falls to default, which returns -1 outside
                        // debug builds.
                        if (configFile.IsNotEmpty() && FileSystem.SafeFileExists(configFile))
                        {
                            var program = programInfo.Resolve<IAgentProgram>();
                            program.Database.Initialize();
                            program.ApplyConfigFile(configFile);
                            return 0;
                        }

                        goto default;
                    case "debuginstall":
                        {
                            // This mode only works in debug builds, and the second argument is
                            // passed to the debug installer.
                            if (AppInfo.IsDebug)
                            {
                                programInfo.Resolve<IAgentProgram>()
                                           .Database.Initialize();
                                var installer = programInfo.Resolve<IAgentInstaller>();
                                installer.InstallDebug(configFile);
                                return 0;
                            }

                            goto default;
                        }
                    case "uninstall":
                        {
                            // The uninstall task is started without being awaited, and 0 is
                            // returned at once.
                            programInfo.Resolve<IAgentProgram>().Database.Initialize();
                            // Fire and forget is OK here because we are about to exit out of the entire program.
                            #pragma warning disable 4014
                            programInfo.Resolve<IAgentInstaller>().UninstallAsync().FireAndForget();
                            #pragma warning restore 4014
                            return 0;
                        }
                    case "senddatabase":
                        programInfo.Resolve<IAgentProgram>().Database.Initialize();
                        // Blocks until the upload finishes. The second argument is the support
                        // code.
                        SupportDatabaseApplicationProvider.ExecuteSendDatabase(configFile).Wait();
                        return 0;
                    default:
                        if (AppInfo.IsDebug)
                        {
                            var agentService = programInfo.Resolve<IAgentService>();
                            return StartConsole(agentService);
                        }

                        // Unknown modes in release builds return -1.
                        return -1;
                }
            }
            catch (Exception ex)
            {
                // We specifically suppress this here for a last chance to write to event log (if in service mode)
                try
                {
                    Log.Current.Error(ex);
                }
                catch (Exception)
                {
                }

                return 0;
            }
            finally
            {
                // Keeps the console open when debugging so the output can be read before exit.
                // This runs on every return path, including the error path.
                if (AppInfo.IsDebug && Debugger.IsAttached)
                {
                    Console.WriteLine("Press any key to close...");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Hosts the agent service in the console. It starts the service, wires Ctrl+C to
        /// StopService, then blocks with no timeout until the service stops.
        /// </summary>
        private static int StartConsole([NotNull] IAgentService agentService)
        {
            ContractPreconditions.ThrowOnArgumentIsNull(agentService, nameof(agentService));
            try
            {
                Console.WriteLine("Starting up...");
                Console.CancelKeyPress += (sender, e) =>
                                          {
                                              Console.WriteLine("Shutting down...");
                                              agentService.StopService();
                                          };
                agentService.Startup();
                agentService.WaitForStop(Timeout.InfiniteTimeSpan);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine(ex.Message);
                Console.ResetColor();

                // A Win32Exception's error code becomes the exit code, and any other failure exits
                // with 1.
                if (ex is System.ComponentModel.Win32Exception win32exception)
                {
                    return win32exception.ErrorCode;
                }

                return 1;
            }
        }
    }
}
