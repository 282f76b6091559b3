/*
 * Hosts the deploy service executable in a request session and relays deploy traffic between the
 * agent's inbound and outbound queues. The static constructor fixes the program-files folder and
 * assembly path. It also keeps a lazily computed hash of that folder, which a file watcher resets
 * on every change. Run pushes request bytes into the session without awaiting. MessageHandler
 * takes the session's callbacks: it executes integration maps locally, or gzips binary replies and
 * sends them outbound. UpdateRunnerProgramFiles closes the session under the same lock as the
 * Session getter, rewrites the folder and reports the new hash in a heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Integration;
using QuabeNix.AllaLia;
using QuabeNix.ZALVOTOInventory.Data;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using QuabeNix.Threading;
using static QuabeNix.Integration.AppDomainIntegration;
using Log = QuabeNix.Diagnostics.Log;

namespace QuabeNix.ZALVOTOInventory.Deploy
{
	internal class DeployRunner
	{
		static DeployRunner()
		{
			PendingDeployWithAgentRequestFile = new FileInfo(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "DeployWithAgentRequest.db"));
				
			LocalProgramFilesFolder = new DirectoryInfo(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Deploy"));
			// In a debug build with a debugger attached, the sibling debug configuration can
			// redirect the folder to an existing service executable's directory.
			if(AppInfo.IsDebug && Debugger.IsAttached)
			{
				ZALVOTOSiblingDebugConfiguration config = new ZALVOTOSiblingDebugConfiguration(Program.Info.Sibling);
				if(config.UseDebugBranch && config.ServiceExecutable is {Exists: true})
				{
					LocalProgramFilesFolder = config.ServiceExecutable.Directory.AssertNotNull();
				}
			}
			// Set after the debug override so the assembly path follows whichever folder was
			// chosen.
			AssemblyFile = LocalProgramFilesFolder.GetFileInfo(Program.Info.Sibling.ServiceExecutableFileName);
			_localProgramFilesHash = new OnDemand<string>(() => new DeployRunnerProgramFiles(LocalProgramFilesFolder).Hash);
			// Created before the watcher, because FileSystemWatcher needs an existing directory.
			LocalProgramFilesFolder.Create();
			FileSystemWatcher watcher = new FileSystemWatcher(LocalProgramFilesFolder.FullName);
			// Each reset makes the next read of LocalProgramFilesHash recompute the hash from the
			// folder contents.
			watcher.Changed += (sender, e) => _localProgramFilesHash.Reset();
			watcher.Deleted += (sender, e) => _localProgramFilesHash.Reset();
			watcher.Created += (sender, e) => _localProgramFilesHash.Reset();
			watcher.EnableRaisingEvents = true;
		}
		private static readonly DirectoryInfo LocalProgramFilesFolder;
		[NotNull]
		private readonly HashSet<string> StepOutputSentToServer = new();
		private static readonly FileInfo AssemblyFile;
		private static readonly OnDemand<string> _localProgramFilesHash;
		private readonly object _sessionLocker = new();
		private readonly OnDemand<ISession> _session;
		private ISession Session
		{
			get
			{
				// If the cached session has closed, it is reset so that Value runs CreateSession
				// again. The lock keeps this from racing with UpdateRunnerProgramFiles closing the
				// session.
				lock(_sessionLocker)
				{
					if(_session.Value.Closed.IsSet)
					{
						_session.Reset();
					}
					return _session.Value;
				}
			}
		}

		public DeployRunner()
		{
			_session = new(CreateSession);
		}

		public override string ToString() => GetType().Name;

		private ISession CreateSession()
		{
			try
			{
				using IDisposable? t = Tracer.Start(this);
				// Paths handed to the hosted service. The cast requires the current database
				// manager to be a SqliteDatabaseManager.
				Dictionary<string, object> args = new()
				{
					[nameof(PendingDeployWithAgentRequestFile)] = PendingDeployWithAgentRequestFile.FullName,
					["AgentDatabaseFolder"] = DatabaseManager.Current.DirectoryName,
					["AgentDatabaseFile"] = ((SqliteDatabaseManager)DatabaseManager.Current).FileName,
					[nameof(AgentClientConnection.CurrentAgentStatusFile)] = AgentClientConnection.CurrentAgentStatusFile.FullName,
				};
				ISession session = AppDomainIntegration.CreateRequestSession(AssemblyFile, MessageHandler, args);
				session.Open();
				return session;
			}
			catch(Exception exc)
			{
				// The folder listing is attached to the exception and logged before rethrowing,
				// showing which program files were present when opening failed.
				string fileNames = string.Join(Environment.NewLine, LocalProgramFilesFolder.GetFiles().Select(item => item.FullName));
				exc.Data["Existing Files"] = fileNames;
				Log.Current.Error(exc, fileNames);
				throw;
			}
		}

		public static string LocalProgramFilesHash => _localProgramFilesHash;
		private static ITracer Tracer => Program.Info.Tracer;

		public static void EnqueuePendingDeployWithAgentRequest()
		{
			try
			{
				// The file's bytes are read and the file is deleted before queuing. Any failure is
				// only logged, not rethrown.
				if(PendingDeployWithAgentRequestFile.Exists)
				{
					byte[] data = PendingDeployWithAgentRequestFile.ReadAllBytes();
					PendingDeployWithAgentRequestFile.TryDelete();
					Program.InboundQueue.ProcessMessage(new DeployWithAgentRequest(data, Program.InboundQueue.GetLastDeployMessageId(), null));
				}
			}
			catch(Exception exc)
			{
				Log.Current.Error(exc);
			}
		}

		private Transfer MessageHandler(Transfer data)
		{
			using IDisposable? _ = Tracer.Start(this);
			Tracer.Verbose("data", () => data.AsXml);
			// Map transfers run through an InternalClient as JSON, and the parsed reply goes back
			// to the session. Any other transfer is treated as binary response data.
			if(data is TransferMap)
			{
				using InternalClient client = new();
				return TransferFormat.Json.ParseOrDefault(client.ExecuteIntegration(data.AsJson));
			}
			byte[] bytes = data.BinaryValue;
			// Compresses only when the bytes are not already gzip, so the outbound response is
			// gzip either way.
			if(!bytes.IsGzipBytes())
			{
				bytes = bytes.CompressToGzip();
			}
			DeployWithAgentResponse outgoingMessage = new DeployWithAgentResponse(bytes, Program.InboundQueue.GetLastDeployMessageId());
			// Sending runs on a background task and TransferNull returns at once, so the session
			// callback does not wait on the outbound queue.
			Task.Run(() => Program.OutboundQueue.SendMessage(outgoingMessage));
			return new TransferNull();
		}

		public void Run(DeployWithAgentRequest request)
		{
			using IDisposable? t = Tracer.Continue(this, request.Activity);
			try
			{
				// Reading Session may create or reopen the session. A synchronous failure there or
				// in sending becomes a serialized ProtocolError response.
				Session.SendMessageAsync(new TransferBinary(request.Data)).FireAndForget(false);
			}
			catch(Exception exc)
			{
				ProtocolError protocolError = new(exc);
				byte[] serialized = new Streamer().Serialize(protocolError);

				DeployWithAgentResponse outgoingMessage = new DeployWithAgentResponse(serialized, Program.InboundQueue.GetLastDeployMessageId());
				Task.Run(() => Program.OutboundQueue.SendMessage(outgoingMessage));
			}
		}

		private static readonly FileInfo PendingDeployWithAgentRequestFile;

		public void UpdateRunnerProgramFiles(DeployRunnerProgramFiles? files)
		{
			if(files==null)
			{
				return;
			}
			try
			{
				lock(_sessionLocker)
				{
					using IDisposable? t = Tracer.Start(typeof(DeployRunner), files);
					// The running session is closed and reset so the next Session read starts
					// fresh against the rewritten files.
					if(_session.IsValueCreated)
					{
						_session.Value.Close();
						_session.Reset();
					}
					LocalProgramFilesFolder.Create();
					// With no files supplied, the server's deployfiles endpoint is asked for a
					// download URL for the version. An empty answer leaves the folder untouched.
					if(files.Files.IsEmpty())
					{
						string url = Program.QA.GetExternalServerUrl() ?? "https://agentapi.vendor.example/";
						url = $"{url}deployfiles?version={files.DeployVersion}";
						using WebClient client = new();
						url = client.DownloadString(url);
						if(url.IsNotEmpty())
						{
							// The folder is cleared before the cab is extracted. Files that cannot
							// be deleted are logged and left in place.
							foreach(FileInfo item in LocalProgramFilesFolder.GetFiles())
							{
								if(!item.TryDelete())
								{
									Log.Current.Warning($"{nameof(UpdateRunnerProgramFiles)} - Could not delete file: '{item.FullName}'");
								}
							}
							string tempFile = TempFolder.User.Process.GetTempFileName();
							client.DownloadFile(url, tempFile);
							tempFile.DecompressAllFilesFromCab(LocalProgramFilesFolder.FullName);
						}
						else
						{
							Log.Current.Debug($"{nameof(UpdateRunnerProgramFiles)} - url to download Deploy Service not provided");
						}
					}
					else
					{
						foreach(KeyValuePair<string, byte[]> item in files.Files)
						{
							byte[] content = item.Value.DecompressFromGzip();
							try
							{
								// The base path ends in exactly one separator, so the prefix check
								// cannot match a sibling such as "Deploy2". A key like "..\x.dll"
								// resolves outside the folder and is skipped.
								string baseFolder = Path.GetFullPath(LocalProgramFilesFolder.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
								string targetFile = Path.GetFullPath(Path.Combine(baseFolder, item.Key));
								if(!targetFile.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
								{
									Log.Current.Warning($"{nameof(UpdateRunnerProgramFiles)} - File name outside of program files folder: '{item.Key}'");
									continue;
								}
								File.WriteAllBytes(targetFile, content);
							}
							catch(Exception error)
							{
								error.Data["File"] = item.Key;
								throw;
							}
						}
					}
					// Reset here, without waiting for watcher events, so the heartbeat below
					// carries the new hash.
					_localProgramFilesHash.Reset();
					Program.OutboundQueue.SendMessage(new AgentHeartbeat(null, LocalProgramFilesHash));
					Log.Current.Debug($"{nameof(DeployRunner)}.{nameof(DeployRunnerProgramFiles)}={LocalProgramFilesHash}");
				}
			}
			catch(Exception exc)
			{
				Log.Current.Error(exc);
				throw;
			}
		}
	}
}
