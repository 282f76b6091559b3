/*
 * Controls the agent service's lifetime and its database setup. Start runs Startup on a task,
 * which initializes the database, configuration and inbound queue, starts all service threads and
 * queues a start message. A startup failure writes an error file, sets the exit code and calls
 * Stop. Stop queues a stop message and waits for every service thread, then sets the event that
 * WaitForStopAsync and StartInConsole wait on. The constructor hooks unhandled and unobserved
 * exceptions so they are logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.Service;
using QuabeNix.ZALVOTOInventory.Deploy;

namespace QuabeNix.ZALVOTOInventory
{
	sealed class Server
	{
		public DatabaseConfig DatabaseConfig { get; }
		readonly Schema Schema = new Schema();

		public Server()
		{
			DatabaseConfig = new DatabaseConfig(Schema, "Agent.db");
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
			TaskScheduler.UnobservedTaskException += (sender, args) =>
			{
				// Marked observed so the unobserved task exception does not escalate, and logged
				// only at debug level.
				args.SetObserved();
				Log.Current.Debug(args.Exception);
			};
		}

		readonly ManualResetEvent StopEvent = new ManualResetEvent(false);

		bool IsRunning;
		/// <summary>
		/// True only while Stop runs; reset in its finally block.
		/// </summary>
		public bool IsStopping { get; private set; }

		internal void InitializeDatabase()
		{
			try
			{
				if (!SqliteDatabaseManager.IsInitialized)
				{
					DatabaseManager.Initialize(Schema, DatabaseConfig);
					if (AppInfo.IsDebug)
					{
						Schema.Initialize(AppInfo.Entry.Version);
					}
				}

				DatabaseConfig.VerifyWriteAccessToDatabaseDirectory();

				// A Debug build resets the required version before the check below, so that check
				// does not fail on it; any other build stops on a database of a newer version.
				if (AppInfo.IsDebug && DatabaseConfig.ApplicationRequiresUpgrade)
				{
					using var connection = SqliteConnection.OpenFile(DatabaseConfig.FileName);
					connection.Execute(@"update DatabaseInfo set RequiredVersion = '1.0'");
				}

				DatabaseConfig.ThrowIfApplicationRequiresUpgrade();
				DatabaseManager.Current.UpdateSchema();
				DatabaseManager.Current.UseNewDates();
				// The private key and configuration load only after the schema update, and
				// LogBootTime needs the configuration.
				Program.PrivateKey = new AgentPrivateKey();
				Program.OpenConfig();
				LogBootTime();

				DeployRunner.EnqueuePendingDeployWithAgentRequest();
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
				// Any initialization failure ends the process with exit code -1.
				Environment.Exit(-1);
			}
		}

		void LogBootTime()
		{
			if (Program.Config == null)
			{
				return;
			}

			try
			{
				var bootTime = Wmi.QueryOne("select * from Win32_OperatingSystem")["LastBootUpTime"].Reflect().AsDateTime().AsUniversalTime();
				var timestamp = DatabaseManager.Current.ReadSetting("LastBootUpTime");
				// Empty on the first run, when the boot time is stored without a message. Later
				// runs send SystemBootDetails only when the WMI boot time differs from the stored
				// one, then store the new time.
				if (timestamp.IsEmpty())
				{
					// This is the first time running, nothing to do
					DatabaseManager.Current.WriteSetting("LastBootUpTime", bootTime.ToRoundTripString());
				}
				else
				{
					if (timestamp.Reflect().AsDateTime().AsUniversalTime() == bootTime)
					{
						return;
					}

					DatabaseManager.Current.WriteSetting("LastBootUpTime", bootTime.ToRoundTripString());
					Program.OutboundQueue.SendMessage(new SystemBootDetails(false, bootTime));
				}
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
			}
		}

		public void Start(bool wait)
		{
			Log.Current.Info("Starting " + AppInfo.Entry.Assembly.FullName);
			IsRunning = true;

			// Without wait, startup errors are not thrown here; Startup handles them and calls
			// Stop.
			var task = Threading.Tasks.Run(Startup);

			if (wait)
			{
				task.Wait();
			}
		}

		public int StartInConsole()
		{
			try
			{
				Console.WriteLine("Starting up...");
				Start(false);
				Console.CancelKeyPress += (sender, e) =>
				{
					Console.WriteLine("Shutting down...");
					Stop("CancelKeyPress");
				};
				// Returns once Stop sets the event, whether from Ctrl+C or from a failed startup.
				WaitForStopAsync().Wait();
				return 0;
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
				Console.ForegroundColor = ConsoleColor.Red;
				Console.Error.WriteLine(ex.Message);
				Console.ResetColor();
				// The exit code is the Win32 native error code when the exception carries one,
				// otherwise 1.
				if (ex is System.ComponentModel.Win32Exception win32Exception)
				{
					return win32Exception.NativeErrorCode;
				}

				return 1;
			}
		}

		void Startup()
		{
			try
			{
				// Delete any old errors
				FileSystem.TryDeleteFile(Program.Info.Resolve<ILogManager>().ErrorInfoFileName);

				// Startup is skipped if Stop has already cleared IsRunning.
				if (IsRunning)
				{
					InitializeDatabase();
					Program.InboundQueue.Initialize();

					ServiceThread.Start(null);
					Program.OutboundQueue.SendMessage(new AgentStartStopDetails(false));

					InstallerUtility.CleanupDownloadsFolder();
				}
			}
			catch (Exception ex)
			{
				try
				{
					// The error file deleted at the start of Startup is rewritten here with the
					// encoded exception.
					File.WriteAllText(Program.Info.Resolve<ILogManager>().ErrorInfoFileName, Error.Create(ex.StripWrapperExceptions()).EncodeAsString());

					// Report WIN32 exit code if we have one
					var win32Ex = ex.GetInnerExceptions().OfType<System.ComponentModel.Win32Exception>().FirstOrDefault();
					if (win32Ex != null)
					{
						Environment.ExitCode = win32Ex.NativeErrorCode;
					}

					Stop(ex.GetFullStackTrace());
				}
				catch (Exception handlingEx)
				{
					Log.Current.Error(handlingEx);
				}
			}
		}

		public void Stop(string reason)
		{
			IsStopping = true;
			Log.Current.Info("Stopping " + AppInfo.Entry.Assembly.FullName + "\r\n" + reason);

			try
			{
				Program.OutboundQueue.SendMessage(new AgentStartStopDetails(true));
				// The stop message is queued before IsRunning is cleared and the threads stop.
				IsRunning = false;
				ServiceThread.StopAllAsync().Wait();
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
			}
			finally
			{
				IsStopping = false;
				// Set even when stopping fails, so waiters always resume.
				StopEvent.Set();
			}
		}

		internal Task WaitForStopAsync()
		{
			return Threading.Tasks.AsTask(StopEvent);
		}

		/// <summary>
		/// Gives us a chance to log exceptions that would otherwise just disappear
		/// </summary>
		static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			var title = "Unhandled exception in " + AppInfo.Entry.ProductName + " agent service";
			switch (e.ExceptionObject)
			{
				case Exception ex:
					// IsTerminating is stored in the exception's Data for the log entry;
					// non-Exception objects are logged as text with an event id.
					ex.Data["IsTerminating"] = e.IsTerminating;
					Log.Current.Error(ex, title);
					break;
				default:
					Log.Current.Error(ProductEventIds.BackgroundService.UnhandledException, title + Environment.NewLine + e.ExceptionObject.AsString());
					break;
			}
		}
	}
}
