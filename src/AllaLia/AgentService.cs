/*
 * Hosts the agent as a Windows service. OnStart checks the process identity and hands Startup to a
 * background task, which initializes the database, starts the service threads and raises session
 * events; a failure there writes an error-info file and goes through StopService. StopService
 * waits a limited time for the threads and then signals StopEvent, which WaitForStop observes.
 * Session changes also make the heartbeat thread run at once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Diagnostics;
using QuabeNix.Service;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia
{
	internal sealed class AgentService : ServiceBase, IAgentService
	{
		/// <summary>
		/// Used when no QA stop timeout is set.
		/// </summary>
		private static readonly TimeSpan DefaultOnStopTimeout = TimeSpan.FromSeconds(15);

		[NotNull]
		readonly ManualResetEvent StopEvent = new ManualResetEvent(false);

		AgentService([NotNull] IAgentDataManager database, [NotNull] ISessionEvents sessionEvents)
		{
			Database = database;
			SessionEvents = sessionEvents;
			ServiceName = Program.Info.AgentServiceName;
			CanHandleSessionChangeEvent = true;
			CanShutdown = true;
		}

		[NotNull]
		IAgentDataManager Database { get; }

		/// <summary>
		/// Looked up on each use; First throws if no heartbeat thread is registered.
		/// </summary>
		[NotNull]
		IAgentHeartbeatThread HeartbeatThread => ServiceThread.AllThreads.OfType<IAgentHeartbeatThread>().First();

		[NotNull]
		ISessionEvents SessionEvents { get; }

		/// <summary>
		/// Does nothing unless the service is installed; it sets auto-start, then stops and starts
		/// the service, each with a 30-second limit, on a background task.
		/// </summary>
		public async Task RestartServiceAsync()
		{
			if (ServiceManager.IsInstalled(ServiceName))
			{
				Console.WriteLine(@"Restarting agent service");
				ServiceManager.SetServiceAutoStart(ServiceName);
				await Task.Run(() => ServiceManager.TryStop(ServiceName, TimeSpan.FromSeconds(30)));
				await Task.Run(() => ServiceManager.TryStart(ServiceName, TimeSpan.FromSeconds(30)));
			}
		}

		public void StopService()
		{
			Log.Current.Info("Stopping " + AppInfo.Entry.Assembly.FullName);
			try
			{
				SessionEvents.OnServiceStop();
				// If the threads do not stop in time the process exits with code 0; otherwise the
				// finally block sets StopEvent, even after an error.
				if (!ServiceThread.StopAllAsync().Wait(Program.QA.OnStopTimeout ?? DefaultOnStopTimeout))
				{
					Environment.Exit(0);
				}
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex);
			}
			finally
			{
				StopEvent.Set();
			}
		}

		public void Startup()
		{
			try
			{
				// Clears the previous error-info file so only a failure from this start is left
				// behind. Database.Initialize handles its own failures by logging and exiting the
				// process with -1.
				FileSystem.TryDeleteFile(Program.Info.Resolve<ILogManager>().ErrorInfoFileName);
				Database.Initialize();
				ServiceThread.Start();
				SessionEvents.OnServiceStart();
				InstallerUtility.CleanupDownloadsFolder();
			}
			catch (Exception ex)
			{
				try
				{
					File.WriteAllText(Program.Info.Resolve<ILogManager>().ErrorInfoFileName, Error.Create(ex.StripWrapperExceptions()).EncodeAsString());
					var firstWin32Exception = ex.GetInnerExceptions().OfType<Win32Exception>().FirstOrDefault();
					if (firstWin32Exception != null)
					{
						// The service exit code takes the native code of the first Win32Exception
						// among the inner exceptions, if there is one.
						Environment.ExitCode = firstWin32Exception.NativeErrorCode;
					}
					StopService();
				}
				catch (Exception handlingEx)
				{
					Log.Current.Error(handlingEx);
				}
			}
		}

		public bool WaitForStop(TimeSpan timeout)
		{
			return StopEvent.WaitOne(timeout);
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			base.OnSessionChange(changeDescription);
			HeartbeatThread.RunImmediately();
			SessionEvents.OnSessionChange(changeDescription);
		}

		protected override void OnShutdown()
		{
			base.OnShutdown();
			SessionEvents.OnSystemShutdown();
		}

		protected override void OnStart(string[] args)
		{
			// The service refuses to run unless the current user SID equals this fixed value;
			// otherwise it sets a fixed exit code, logs and throws.
			if (WindowsIdentity.GetCurrent().User.AsString() != "S-1-5-18")
			{
				ExitCode = 536877112;
				var permissionException = new AgentServiceUserException();
				Log.Current.Error(permissionException);
				throw permissionException;
			}
			try
			{
				Log.Current.Info("Starting " + AppInfo.Entry.Assembly.FullName);
				// Startup runs in the background so OnStart returns without waiting for
				// initialization.
				Tasks.FireAndForget(Tasks.Run(Startup, false));
			}
			catch (Exception ex)
			{
				Log.Current.Error(ex, "Error starting " + AppInfo.Entry.ProductName + " Service");
				throw;
			}
		}

		protected override void OnStop()
		{
			StopService();
		}
	}
}
