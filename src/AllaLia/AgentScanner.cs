/*
 * Runs the external inventory scanner executable against a SQLite file and wraps its output in an
 * AgentScanResponse. Heartbeat scans build their own request database: they include Active
 * Directory only every six hours and otherwise pass cached user details in as settings, then
 * refresh that cache from the scan's result. Server requests arrive as gzip bytes that are
 * unpacked to a file, scanned and queued outbound, while StepWatcher relays the scanner's step
 * files to internal clients and can cancel the scan. Both paths use GetScanFileName for the file
 * location and the static RunScan, which turns failures into an error response instead of
 * throwing.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;

namespace QuabeNix.AllaLia
{
	[UsedImplicitly]
	internal sealed class AgentScanner : IAgentScanner
	{
		/// <summary>
		/// The scanner executable is expected beside the entry assembly, and its path is resolved
		/// once per process.
		/// </summary>
		static readonly string ScannerFileName = Path.Combine(AppInfo.Entry.AssemblyDirectory, "ZALVOTOInventoryScanner.exe");

		[NotNull]
		IAgentOutboundMessageQueue OutboundMessageQueue { get; }

		AgentScanner([NotNull] IAgentOutboundMessageQueue outboundMessageQueue)
		{
			OutboundMessageQueue = outboundMessageQueue;
		}

		/// <summary>
		/// Captures the step text between "step." and ".txt" in file names the scanner creates.
		/// </summary>
		static readonly Regex StepNamePattern = new Regex(@"step\.(.+)\.txt", RegexOptions.Compiled);

		/// <summary>
		/// The scan file is based on the name HeartbeatScan and deleted first, so each heartbeat
		/// starts from an empty database.
		/// </summary>
		public AgentScanResponse RunHeartbeatScan(CancellationToken cancellationToken)
		{
			// Copies the user and AD name fields from a scan database into the static cache. A
			// missing row or a non-empty ADDisplayNameError clears all four fields and still
			// returns true; only an exception clears them and returns false.
			bool GetCachedCurrentUser(string fileName)
			{
				try
				{
					using (var source = SqliteConnection.OpenFile(fileName, readOnly: false))
					{
						var row = source.Query("Select CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError from Computer").FirstOrDefault();
						if (row != null && row["ADDisplayNameError"].Reflect().AsString().IsEmpty())
						{
							_cachedCurrentUser = row["CurrentUser"].AsString();
							_cachedADFirstName = row["ADFirstName"].AsString();
							_cachedADLastName = row["ADLastName"].AsString();
							_cachedADDisplayName = row["ADDisplayName"].AsString();
						}
						else
						{
							_cachedADDisplayName = null;
							_cachedADLastName = null;
							_cachedADFirstName = null;
							_cachedCurrentUser = null;
						}
					}
				}
				catch (Exception)
				{
					_cachedADDisplayName = null;
					_cachedADLastName = null;
					_cachedADFirstName = null;
					_cachedCurrentUser = null;
					return false;
				}
				return true;
			}

			// True when six hours have passed since the last successful AD scan; with _lastADScan
			// at DateTime.MinValue the first heartbeat qualifies.
			var runAdQuery = _lastADScan.Elapsed() >= TimeSpan.FromHours(6);
			var dbFile = GetScanFileName("HeartbeatScan");
			FileSystem.TryDeleteFile(dbFile);
			using (var data = SqliteConnection.OpenFile(dbFile, readOnly: false))
			using (var transaction = data.BeginTransaction(true))
			{
				data.Schema.CreateTable("Settings", null, new[] { "Name", "Value" });

				data.Execute("insert into settings values ('ProductLicense.Mode', 'Enterprise')");
				data.Execute("insert into settings values ('DisableStepFiles', 'True')");

				data.Schema.CreateTable("Scanners", "ScannerId", new[] { "Name", "Error" });
				data.Insert("Scanners", "Name", "Computer");
				// Either the AD scanner runs, or cached user fields from an earlier scan are
				// passed in as settings; with no cache and no AD run, neither is added.
				if (runAdQuery)
				{
					data.Insert("Scanners", "Name", "ActiveDirectory");
				}
				else if (_cachedCurrentUser != null)
				{
					data.Execute("insert into settings values ('CurrentUser', @0)", _cachedCurrentUser);
					data.Execute("insert into settings values ('ADFirstName', @0)", _cachedADFirstName);
					data.Execute("insert into settings values ('ADLastName', @0)", _cachedADLastName);
					data.Execute("insert into settings values ('ADDisplayName', @0)", _cachedADDisplayName);
				}
				data.Insert("Scanners", "Name", "NetworkAdapters");

				transaction.Commit();
			}
			// Heartbeat scans have no request, so the response is built with a null request.
			var result = RunScan(null, dbFile, cancellationToken);
			using (var tempFile = TempFolder.User.Process.GetTempFileName(".db", true))
			{
				try
				{
					// Reads the .bak file beside the result first; if that fails, the result file
					// is treated as gzip, unpacked to a temporary .db and read instead. Failures
					// here are swallowed so the scan result is still returned.
					if (!GetCachedCurrentUser(dbFile + ".bak"))
					{
						Compression.DecompressFileFromGzip(dbFile, tempFile.FullName, true, false);
						GetCachedCurrentUser(tempFile.FullName);
					}
				}
				catch (Exception)
				{
				}
			}
			// The six-hour timer restarts only when AD ran and the scan reported no error, so a
			// failed AD scan is retried on the next heartbeat.
			if (runAdQuery && result.ScanError == null)
			{
				_lastADScan = DateTime.Now;
			}
			return result;
		}

		/// <summary>
		/// Static, so the AD timer and cached user details are shared by all instances for the life
		/// of the process.
		/// </summary>
		private static DateTime _lastADScan = DateTime.MinValue;
		[CanBeNull] private static string _cachedCurrentUser;
		[CanBeNull] private static string _cachedADFirstName;
		[CanBeNull] private static string _cachedADLastName;
		[CanBeNull] private static string _cachedADDisplayName;

		/// <summary>
		/// Unpacks the request's gzip data into a fresh scan file, runs the scanner and enqueues
		/// the response. Progress steps are relayed only when the client is an IInternalClient, and
		/// the watcher is disposed after enqueueing, which sends its closing step.
		/// </summary>
		public void RunScan([NotNull] AgentScanRequest request, [NotNull] IAgentClient client)
		{
			ContractPreconditions.ThrowOnArgumentIsNull(request, nameof(request));
			ContractPreconditions.ThrowOnArgumentIsNull(client, nameof(client));
			var dbFile = GetScanFileName(request.Id.AsString());
			FileSystem.TryDeleteFile(dbFile);
			Compression.DecompressFileFromGzipBytes(request.Data, dbFile);
			using (var source = new CancellationTokenSource())
			using (IDisposable watcher = client is IInternalClient
				? StepWatcher.Create(
					request.Id,
					source,
					(IInternalClient)client,
					Assertion.NotNull(Path.GetDirectoryName(dbFile)))
				: null)
			{
				var response = RunScan(request, dbFile, source.Token);
				OutboundMessageQueue.Enqueue(response);
			}
		}

		/// <summary>
		/// Tries baseName.db, then baseName-1.db, baseName-2.db and so on in the database
		/// directory, and returns the first name that is absent or could be deleted; e.g. a locked
		/// HeartbeatScan.db yields HeartbeatScan-1.db. The loop has no upper bound.
		/// </summary>
		[NotNull]
		static string GetScanFileName(string baseName)
		{
			string fileName;
			for (var index = 0;; index++)
			{
				fileName = Path.Combine(DatabaseManager.Current.DirectoryName, baseName + (index == 0 ? "" : $"-{index}") + ".db");
				if (!File.Exists(fileName) || FileSystem.TryDeleteFile(fileName))
				{
					return fileName;
				}
			}
		}

		/// <summary>
		/// Watches the scan folder for step files and forwards the newest step name to the client,
		/// debounced through a half-second DelayedTrigger. A false reply from SendScanStep cancels
		/// the shared token, which also stops the watching.
		/// </summary>
		private sealed class StepWatcher : IDisposable
		{
			readonly CancellationTokenSource CancelSource;
			readonly IInternalClient Client;
			readonly ComputerScanId ScanId;
			readonly DelayedTrigger SendTrigger;
			readonly FileSystemWatcher Watcher = new FileSystemWatcher();
			CancellationTokenRegistration _cancelOperation;
			string _lastStep;

			StepWatcher(ComputerScanId scanId, CancellationTokenSource cts, IInternalClient client, [NotNull] string folder)
			{
				ScanId = scanId;
				CancelSource = cts;
				Client = client;
				Watcher.NotifyFilter = NotifyFilters.FileName;
				Watcher.Filter = "step.*.txt";
				Watcher.Path = folder;
				Watcher.Created += Watcher_Created;
				SendTrigger = new DelayedTrigger(SendStep, TimeSpan.FromSeconds(.5));
				// Cancelling the token, from any source, detaches the watcher so no further steps
				// are queued.
				_cancelOperation = CancelSource.Token.Register(Disable);
				Watcher.EnableRaisingEvents = true;
			}

			/// <summary>
			/// Overwrites any pending step with the closing message and sends it synchronously
			/// before releasing the registration and the watcher.
			/// </summary>
			public void Dispose()
			{
				Disable();
				_lastStep = "Sending scan data to server";
				SendStep();
				_cancelOperation.Dispose();
				Watcher.Dispose();
			}

			[NotNull]
			public static IDisposable Create([CanBeNull] ComputerScanId scanId, CancellationTokenSource cts, [NotNull] IInternalClient client, [NotNull] string folder)
			{
				return new StepWatcher(scanId, cts, client, folder);
			}

			void Disable()
			{
				Watcher.Created -= Watcher_Created;
				Watcher.EnableRaisingEvents = false;
			}

			void SendStep()
			{
				// Swapping in null means each stored step is sent at most once, and a burst of
				// files collapses to the latest one; exceptions from the send are ignored.
				var step = Interlocked.Exchange(ref _lastStep, null);
				if (step != null)
				{
					try
					{
						if (!Client.SendScanStep(ScanId, step))
						{
							// The client refused the step, so the scan is cancelled; RunScan's
							// registration then kills the scanner process.
							CancelSource.Cancel();
						}
					}
					catch (Exception)
					{
					}
				}
			}

			void Watcher_Created(object sender, FileSystemEventArgs e)
			{
				try
				{
					if (CancelSource.Token.IsCancellationRequested) return;
					Match match;
					// For example, a created file step.Reading%20disks.txt stores "Reading disks"
					// after URL decoding.
					if (StepNamePattern.TryMatch(e.Name.AsString(), out match))
					{
						Interlocked.Exchange(ref _lastStep, match.Groups[1].Value.UrlDecode());
						SendTrigger.Start();
					}
				}
				catch (Exception ex)
				{
					Log.Current.Debug(ex);
				}
			}
		}

		/// <summary>
		/// Reads the finished scan file and retries on IOException: retry++ &lt; 15 allows 15
		/// one-second pauses, so there are up to 16 attempts before the IOException escapes;
		/// cancellation is checked before each attempt.
		/// </summary>
		static ImmutableArray<byte> ReadResultFile(string fileName, CancellationToken cancellationToken)
		{
			for (var retry = 0;;)
			{
				try
				{
					cancellationToken.TryThrowIfCancellationRequested();
					return File.ReadAllBytes(fileName)
						.ToImmutableArray();
				}
				catch (IOException) when (retry++ < 15)
				{
					// Try a couple of times if there is a lock on the file, pause for 1 second and try again
					Thread.Sleep(TimeSpan.FromSeconds(1));
				}
			}
		}

		/// <summary>
		/// Runs the scanner on fileName with a fresh empty .log file beside it and builds the
		/// response. Any exception becomes a response with null data and that error.
		/// </summary>
		[NotNull]
		static AgentScanResponse RunScan([CanBeNull] AgentScanRequest request, string fileName, CancellationToken cancellationToken)
		{
			try
			{
				var logFile = fileName + ".log";
				File.WriteAllText(logFile, "");

				var exe = new Executable(ScannerFileName, $"{fileName.SurroundWithQuotes()} {logFile.SurroundWithQuotes()}")
				{
					WorkingDirectory = DatabaseManager.Current.DirectoryName
				};

				using (var config = SqliteConnection.OpenFile(fileName, readOnly: false))
				{
					// The timeout is the scan file's own ScanTimeoutMinutes setting times 60, with
					// 10 passed to AsInt as the fallback, giving 600 when that fallback applies.
					exe.Timeout = config.QueryString("select Value from Settings where Name = 'ScanTimeoutMinutes'").AsInt(10) * 60;
				}
				// Cancellation kills the process; the registration is disposed once Run returns.
				using (cancellationToken.Register(() => exe.Kill()))
				{
					exe.Run(cancellationToken);
				}
				var fileBytes = ReadResultFile(fileName, cancellationToken);
				// A non-zero exit still returns the result bytes, along with an exception that
				// carries the exit code and the process's AllData.
				if (exe.ExitCode == 0)
				{
					return new AgentScanResponse(request, fileBytes.AsArray());
				}
				var exitCodeException = new Exception($"Scanner.exe failed with exit code: {exe.ExitCode}");
				exitCodeException.Data[nameof(exe.AllData)] = exe.AllData;
				exitCodeException.Data[nameof(exe.ExitCode)] = exe.ExitCode;
				return new AgentScanResponse(request, fileBytes.AsArray(), exitCodeException);
			}
			catch (Exception ex)
			{
				return new AgentScanResponse(request, null, ex);
			}
		}
	}
}
