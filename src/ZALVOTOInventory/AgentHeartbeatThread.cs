/*
 * Sends the agent's periodic heartbeat to the outbound queue, optionally carrying a fresh
 * heartbeat scan. On each run Execute recomputes the interval and hands at most one pending config
 * file to a new agent process. Once a configuration exists, it also prunes old data files, scans
 * when enough time has passed and queues the heartbeat. File-watch events and StartTriggerDelayed
 * bring a run forward through a 500 ms delayed trigger. In qualifying builds a nested helper
 * resends the last scan data every 5 seconds as load-test traffic until the thread stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.Service;
using QuabeNix.ZALVOTOInventory.Deploy;
using QuabeNix.Threading;

namespace QuabeNix.ZALVOTOInventory
{
	class AgentHeartbeatThread : ServiceThread
	{
		/// <summary>
		/// Floor on the gap between scans: runs brought forward by triggers cannot scan more often
		/// than every 30 seconds, even with a shorter interval.
		/// </summary>
		private static readonly TimeSpan SkipHeartbeatScanIntervalMinimum = TimeSpan.FromSeconds(30);

		static class LoadTestingMessages
		{
			/// <summary>
			/// Written after each successful scan and read by the 5-second trigger; null until the
			/// first scan succeeds.
			/// </summary>
			public static byte[] LastHeartbeatScanData;
			static readonly RecurringTrigger Trigger = new RecurringTrigger(SendMessage, TimeSpan.FromSeconds(5));

			static void SendMessage()
			{
				try
				{
					var message = AgentScanResponse.CreateLoadTestHeartbeat(LastHeartbeatScanData);
					Program.OutboundQueue.SendMessage(message);
				}
				catch (Exception)
				{
					// ignore all load test errors
				}
			}

			public static void Start()
			{
				// Load-test sending starts only in private or debug builds whose version revision
				// matches the fixed value, and only outside testing.
				if (AppInfo.IsPrivateBuild || AppInfo.IsDebug)
				{
					if (AppInfo.Entry.Version.Revision == 13025)
					{
						if (AppInfo.IsNotTesting)
						{
							Trigger.Start();
						}
					}
				}
			}

			public static void Stop()
			{
				Trigger.Stop();
			}
		}

		readonly DelayedTrigger _runImmediatelyTrigger;
		Exception _lastException;
		DateTime _lastExecution;

		public AgentHeartbeatThread()
			: base(GetInterval())
		{
			_runImmediatelyTrigger = new DelayedTrigger(RunImmediately, TimeSpan.FromMilliseconds(500));
			AgentFileWatchTrigger.Triggered.Published += _runImmediatelyTrigger.Start;
			LoadTestingMessages.Start();
		}

		private static ITracer Tracer => Program.Info.Tracer;

		private bool SkipHeartbeatScan
		{
			get
			{
				var elapsed = _lastExecution.Elapsed();
				// A scan is due only when the time since the last scan reaches both Interval and
				// 30 seconds. With a 10 s interval and a scan 20 s ago it is skipped; with a 60 s
				// interval and a scan 61 s ago it runs.
				return elapsed < Interval || elapsed < SkipHeartbeatScanIntervalMinimum;
			}
		}

		void ApplyConfigFiles()
		{
			// Make sure only one config file is processed at a time
			try
			{
				foreach (var configFile in GetConfigFiles())
				{
					// The file is renamed to "<name>.bak" before the child process gets it, so the
					// next run does not pick it up again. A leftover .bak of that name is removed
					// first so the move can succeed.
					var unprocessedConfigFile = new FileInfo(configFile.FullName + ".bak");
					if (unprocessedConfigFile.Exists)
					{
						unprocessedConfigFile.ClearReadonly();
						unprocessedConfigFile.TryDelete();
					}

					configFile.ClearReadonly();
					configFile.MoveTo(unprocessedConfigFile.FullName);
					// FileInfo caches Exists, so it is refreshed to see the result of the move.
					unprocessedConfigFile.Refresh();
					if (unprocessedConfigFile.Exists)
					{
						Process.Start(AppInfo.Entry.AssemblyFileName, "-config " + unprocessedConfigFile.FullName.SurroundWithQuotes());
					}
					// Only the first config file found is handled per run; the rest wait for later
					// runs.
					break;
				}
			}
			catch (Exception ex)
			{
				Log.Current.Warning(ex);
			}
		}

		void CleanupDataDirectory()
		{
			foreach (var file in new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder).GetFiles())
			{
				// Files untouched for over 24 hours are deleted, which also covers .bak config
				// files left in this folder.
				if (file.LastWriteTime.Elapsed().TotalHours > 24d)
				{
					file.TryDelete();
				}
			}
		}

		protected override void Execute()
		{
			using (Tracer.Start(this))
			{
				// Recomputed every run, so a changed QA setting or external-error state takes
				// effect on the next cycle.
				Interval = GetInterval();
				ApplyConfigFiles();
				// Config files are applied before this check, so they can be applied even before
				// any configuration exists; without one, no heartbeat is sent.
				if (Program.Config == null)
				{
					return;
				}

				try
				{
					CleanupDataDirectory();
					AgentScanResponse scanResponse = null;

					if (!SkipHeartbeatScan)
					{
						// Set even on failure, so a failing scan is not retried on every run; a
						// skipped scan leaves it, so runs in between don't put the next scan off.
						_lastExecution = DateTime.Now;
						try
						{
							scanResponse = Scanner.RunHeartbeatScan(StoppingToken);
							LoadTestingMessages.LastHeartbeatScanData = scanResponse.Data;
						}
						catch (Exception ex)
						{
							scanResponse = new AgentScanResponse(ex);
						}
					}

					// When the scan is skipped, scanResponse is null and the heartbeat goes out
					// without scan data.
					var heartbeat = new AgentHeartbeat(scanResponse, DeployRunner.LocalProgramFilesHash);
					Program.OutboundQueue.SendMessage(heartbeat);
				}
				catch (Exception ex)
				{
					ex = ex.StripWrapperExceptions();
					// Repeated failures of the same exception type log at debug level; only a
					// change of type logs a warning. The last type is kept across successful runs.
					if (ex.GetType() != _lastException?.GetType())
					{
						_lastException = ex;
						Log.Current.Warning(ex);
					}
					else
					{
						Log.Current.Debug(ex);
					}
				}
			}
		}

		IEnumerable<FileInfo> GetConfigFiles()
		{
			// Lists the common application data folder first, then the assembly directory;
			// ApplyConfigFiles takes only the first file.
			return new DirectoryInfo(AppInfo.Entry.ProductCommonAppDataFolder).GetFiles("*.Config.xml").Concat(new DirectoryInfo(AppInfo.Entry.AssemblyDirectory).GetFiles("*.Config.xml"));
		}

		static TimeSpan? GetExternalHeartbeatInterval()
		{
			return DatabaseManager.Current.ReadSetting("DefaultExternalHeartbeatInterval").AsTimeSpan0();
		}

		static TimeSpan GetInterval()
		{
			var qaInterval = Program.QA.QAHeartbeatInterval;

			if (AgentClientConnection.IsExternalError.IsEmpty)
			{
				// A QA override wins. Without an external error the internal default applies;
				// otherwise the stored setting is used, then the external default.
				return qaInterval ?? AgentConfig.DefaultInternalHeartbeatInterval;
			}

			return qaInterval ?? GetExternalHeartbeatInterval() ?? AgentConfig.DefaultExternalHeartbeatInterval;
		}

		public static void SetExternalHeartbeatInterval(TimeSpan? interval)
		{
			// Values below the external default are stored as empty, so GetInterval falls back to
			// the default. A null interval stays null because the comparison is false.
			if (interval < AgentConfig.DefaultExternalHeartbeatInterval)
			{
				interval = null;
			}

			DatabaseManager.Current.WriteSetting("DefaultExternalHeartbeatInterval", interval.AsString());
		}

		public static void StartTriggerDelayed()
		{
			// Only the first heartbeat thread found is triggered.
			foreach (var serviceThread in AllThreads.OfType<AgentHeartbeatThread>())
			{
				serviceThread._runImmediatelyTrigger.Start();
				break;
			}
		}

		protected override void Stopping()
		{
			base.Stopping();
			LoadTestingMessages.Stop();
		}

		public override string ToString()
		{
			return $"{GetType().Name} Interval: {Interval}";
		}
	}
}
