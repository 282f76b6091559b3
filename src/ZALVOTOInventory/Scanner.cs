/*
 * Runs the external scanner executable against a SQLite database file and wraps the result bytes,
 * or any failure, in an AgentScanResponse. Heartbeat scans build their own Settings and Scanners
 * tables. They cache the current user and AD name details from each result, so the ActiveDirectory
 * scanner only runs again once six hours have passed since the last successful one. Server
 * requests are decompressed into a file, scanned, and the response goes to the outbound queue.
 * Meanwhile StepWatcher forwards the latest step file the scanner creates to the client, throttled
 * through a delayed trigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

#nullable enable

using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Protocol;
using QuabeNix.Threading;

using AgentScanResponse = QuabeNix.AllaLia.AgentScanResponse;
using AgentScanRequest = QuabeNix.AllaLia.AgentScanRequest;

namespace QuabeNix.ZALVOTOInventory
{
	internal static class Scanner
	{
		/// <summary>
		/// The scanner executable is expected in the same directory as the entry assembly.
		/// </summary>
		private static readonly string ScannerFileName = Path.Combine(AppInfo.Entry.AssemblyDirectory, "ZALVOTOInventoryScanner.exe");
		/// <summary>
		/// Group 1 captures the text between "step." and ".txt"; StepWatcher URL-decodes it into
		/// the step name.
		/// </summary>
		private static readonly Regex StepNamePattern = new Regex(@"step\.(.+)\.txt", RegexOptions.Compiled);

		/// <summary>
		/// Starting at MinValue makes the first heartbeat include the AD scan.
		/// </summary>
		private static DateTime _lastADScan = DateTime.MinValue;
		
		/// <summary>
		/// The cached values are filled from the Computer row of the last heartbeat result and
		/// cleared when that row is missing, unreadable or carries an AD error. When the AD scan is
		/// skipped, they are written into Settings for the scanner to use.
		/// </summary>
		[CanBeNull] private static string? _cachedCurrentUser;
		[CanBeNull] private static string? _cachedADFirstName;
		[CanBeNull] private static string? _cachedADLastName;
		[CanBeNull] private static string? _cachedADDisplayName;
		
		public static AgentScanResponse RunHeartbeatScan(CancellationToken cancellationToken)
		{
			// Returns false only when opening or querying throws. A missing row or a non-empty
			// ADDisplayNameError also clears the cache, but still returns true.
			bool GetCachedCurrentUser(string? dbFile)
			{
				try
				{
					using (var conn = SqliteConnection.OpenFile(dbFile!, false, false))
					{
						var row = conn.Query("Select CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError from Computer").FirstOrDefault();
						if ((object?)row != null && row["ADDisplayNameError"].Reflect().AsString().IsEmpty())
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
				catch(Exception)
				{
					_cachedADDisplayName = null;
					_cachedADLastName = null;
					_cachedADFirstName = null;
					_cachedCurrentUser = null;
					
					return false;
				}

				return true;
			}

			var doADScan = _lastADScan.Elapsed() >= TimeSpan.FromHours(6);

			// The file is deleted so each heartbeat starts from a freshly built database.
			var fileName = GetScanFileName("HeartbeatScan");
			FileSystem.TryDeleteFile(fileName);

			AgentScanResponse response;
			
			using (var conn = SqliteConnection.OpenFile(fileName, false, false))
			using (var tx = conn.BeginTransaction())
			{
				// #250046 `Settings` required for `Enterprise` functionality on the Heartbeat scan
				conn.Schema.CreateTable("Settings", null, "Name", "Value");
				conn.Execute("insert into settings values ('ProductLicense.Mode', 'Enterprise')");
				conn.Execute("insert into settings values ('DisableStepFiles', 'True')");

				// #250046 `Scanners` required for list of heartbeat scanners, for `CurrentUser` gathering functionality
				conn.Schema.CreateTable("Scanners", "ScannerId", "Name", "Error");
				conn.Insert("Scanners", "Name", "Computer");
				// When AD is skipped and nothing is cached, neither the AD scanner nor the user
				// settings are added.
				if (doADScan) conn.Insert("Scanners", "Name", "ActiveDirectory");
				else if (_cachedCurrentUser != null)
				{
					conn.Execute("insert into settings values ('CurrentUser', @0)", _cachedCurrentUser);
					conn.Execute("insert into settings values ('ADFirstName', @0)", _cachedADFirstName);
					conn.Execute("insert into settings values ('ADLastName', @0)", _cachedADLastName);
					conn.Execute("insert into settings values ('ADDisplayName', @0)", _cachedADDisplayName);
				}

				conn.Insert("Scanners", "Name", "NetworkAdapters");
				tx.Commit();
			}
			
			// The request carries no data because the database file was built above.
			response = RunScan(new AgentScanRequest(null), fileName, cancellationToken);


			var tempFileName = QuabeNix.TempFolder.User.Process.GetTempFileName(".db");
			try
			{
				// for some reason it *can* get corrupted, perhaps it's opening the file too fast?
				// even if that's the case, we need to handle this and persist whatever we can.
				if (!GetCachedCurrentUser(fileName + ".bak"))
				{
					// If the .bak copy can't be read, the gzipped result file is expanded to a
					// temp file and read from there. Exceptions are swallowed so the response is
					// still returned.
					Data.Compression.DecompressFileFromGzip(fileName, tempFileName, true);
					GetCachedCurrentUser(tempFileName);
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				FileSystem.TryDeleteFile(tempFileName);
			}

			
			// The timestamp only advances when the AD scan ran and the scan reported no error, so
			// a failed scan retries it on the next heartbeat.
			if (doADScan && response.ScanError == null) _lastADScan = DateTime.Now;
			return response;
		}

		// Delete the last file and fill in the 'hole', if possible
		private static string GetScanFileName(string baseName)
		{
			// Tries base.db, then base-1.db, base-2.db and so on, returning the first that is
			// absent or can be deleted. For example, if HeartbeatScan.db is locked but
			// HeartbeatScan-1.db deletes, the latter is used.
			int i = 0;
			string fileName;
			while (true)
			{
				fileName = Path.Combine(DatabaseManager.Current.DirectoryName, baseName + (i == 0 ? "" : $"-{i}") + ".db");
				if (!File.Exists(fileName) || FileSystem.TryDeleteFile(fileName))
				{
					break;
				}
				i++;
			}
			
			return fileName;
		}

		/// <summary>
		/// Does not throw: any exception becomes a response with null data and that error. A
		/// nonzero exit code still returns the result bytes along with an exception holding the
		/// exit code and output.
		/// </summary>
		[NotNull]
		private static AgentScanResponse RunScan(AgentScanRequest request, string fileName, CancellationToken cancellationToken)
		{
			try
			{
				var logFileName = fileName + ".log";
				File.WriteAllText(logFileName, "");

				var exe = new Executable(ScannerFileName, fileName.SurroundWithQuotes() + " " + logFileName.SurroundWithQuotes()) {WorkingDirectory = DatabaseManager.Current.DirectoryName};

				using (var conn = SqliteConnection.OpenFile(fileName, false, false))
				{
					// The ScanTimeoutMinutes setting from the scan database is multiplied by 60,
					// so the default of 10 gives 600.
					exe.Timeout = conn.QueryString("select Value from Settings where Name = 'ScanTimeoutMinutes'").AsInt(10) * 60;
				}
				
				// Cancelling the token kills the scanner process; the registration is removed once
				// Run returns.
				using (cancellationToken.Register(() => exe.Kill()))
				{
					exe.Run(cancellationToken);
				}
				
				var fileBytes = ReadResultFile(fileName, cancellationToken);
				if (exe.ExitCode == 0) return new AgentScanResponse(request, fileBytes, null);

				var exeException = new Exception("Scanner.exe failed with exit code: " + exe.ExitCode);
				exeException.Data["AllData"] = exe.AllData;
				exeException.Data["ExitCode"] = exe.ExitCode;
				return new AgentScanResponse(request, fileBytes, exeException);
			}
			catch (Exception ex)
			{
				return new AgentScanResponse(request, null, ex);
			}
		}

		/// <summary>
		/// IOException is retried after a one-second sleep while retries is 0 to 14. The 16th
		/// failed read rethrows, and cancellation is checked before every attempt.
		/// </summary>
		private static byte[] ReadResultFile(string fileName, CancellationToken cancellationToken)
		{
			for (var retries = 0; ; retries++)
			{
				try
				{
					cancellationToken.TryThrowIfCancellationRequested();
					return File.ReadAllBytes(fileName);
				}
				catch (IOException) when (retries < 15)
				{
					// Give up to 15 before re-throwing
					Thread.Sleep(TimeSpan.FromSeconds(1));
				}
			}
		}

		private static ITracer Tracer => Program.Info.Tracer;

		/// <summary>
		/// The scan database comes from the request's gzipped data and is named after the request
		/// id. Its token source is only cancelled by StepWatcher, when the client refuses a step.
		/// </summary>
		public static void RunScan(
			[NotNull] AgentScanRequest request,
			[NotNull] AgentClientConnection client)
		{
			request.ThrowOnArgumentIsNull(nameof(request));
			client.ThrowOnArgumentIsNull(nameof(client));

			using (Tracer.Start(typeof(Scanner), request))
			{
				Tracer.Info("Request", request);
				
				var fileName = GetScanFileName(request.Id.AsString());
				FileSystem.TryDeleteFile(fileName);

				Data.Compression.DecompressFileFromGzipBytes(request.Data!, fileName);
				// StepWatcher is disposed before the token source, so its final step message is
				// sent while the token is still usable.
				using (var cancellationTokenSource = new CancellationTokenSource())
				using (StepWatcher.Create(request.Id, cancellationTokenSource, client, Path.GetDirectoryName(fileName)))
				{
					var responseMessage = RunScan(request, fileName, cancellationTokenSource.Token);
					Program.OutboundQueue.SendMessage(responseMessage);
				}
			}
		}


		/// <summary>
		/// Sends the name of each newly created step file to the client as the scan's progress.
		/// </summary>
		private sealed class StepWatcher : IDisposable
		{
			public static IDisposable? Create(ComputerScanId scanId, CancellationTokenSource cts, AgentClientConnection client, string folder)
			{
				// Only internal connections get step updates; returning null is accepted by the
				// caller's using statement.
				if (!AgentClientConnection.IsInternal) return null;
				return new StepWatcher(scanId, cts, client, folder);
			}

			private StepWatcher(ComputerScanId scanId, CancellationTokenSource cts, AgentClientConnection client, string folder)
			{
				ScanId = scanId;
				CancelSource = cts;
				Client = client;

				// Only file creations matching step.*.txt in the scan folder raise events.
				Watcher.NotifyFilter = NotifyFilters.FileName;
				Watcher.Filter = "step.*.txt";
				Watcher.Path = folder;
				Watcher.Created += Watcher_Created;

				// The watcher can go bananas; buffer up calls 
				SendTrigger = new DelayedTrigger(SendStep, TimeSpan.FromSeconds(0.5));

				// Cancellation stops the watcher from raising further events.
				_cancelOperation = CancelSource.Token.Register(Disable);
				Watcher.EnableRaisingEvents = true;
			}
			
			private readonly CancellationTokenSource CancelSource;
			private readonly AgentClientConnection Client;
			private readonly ComputerScanId ScanId;
			
			private CancellationTokenRegistration _cancelOperation;
			private string? _lastStep;
			private readonly DelayedTrigger SendTrigger;
			private readonly FileSystemWatcher Watcher = new FileSystemWatcher();

			private void SendStep()
			{
				// Exchange takes and clears the latest step, so a burst of files sends only the
				// newest name, and a call with no new step sends nothing.
				var step = Interlocked.Exchange(ref _lastStep, null);
				if (step != null)
				{
					try
					{
						// A false result cancels the token, which kills the scanner through
						// RunScan's registration.
						if (!Client.SendScanStep(ScanId, step)) CancelSource.Cancel();
					}
					catch (Exception)
					{
					}
				}
			}

			private void Disable()
			{
				Watcher.Created -= Watcher_Created;
				Watcher.EnableRaisingEvents = false;
			}
			
			public void Dispose()
			{
				// Events are stopped first so a late step file cannot replace the final message,
				// which is then sent directly rather than through the trigger.
				Disable();
				_lastStep = "Sending scan data to server";
				SendStep();
				_cancelOperation.Dispose();
				Watcher.Dispose();
			}

			private void Watcher_Created(object sender, FileSystemEventArgs e)
			{
				try
				{
					if (CancelSource.Token.IsCancellationRequested) return;

					if (StepNamePattern.TryMatch(e.Name.AsString(), out var match))
					{
						// Each new file replaces the pending step, and the trigger delays sending
						// by half a second.
						Interlocked.Exchange(ref _lastStep, match.Groups[1].Value.UrlDecode());
						SendTrigger.Start();
					}
				}
				catch (Exception ex)
				{
					Diagnostics.Log.Current.Debug(ex);
				}
			}
		}
	}
}
