/*
 * Hosts the agent as a Windows service that must run as SYSTEM. It starts and stops Program.Server
 * and reports shutdown plus user logon and logoff to the outbound queue. A map from session id to
 * user name is built with the WTS session API and refreshed at construction, on each session
 * change, and when a lookup misses. Current points at the started instance so
 * ShutdownWithErrorAsync can record an error and stop the service.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;

using QuabeNix.Diagnostics;
using QuabeNix.AllaLia;
using QuabeNix.Threading;
using static QuabeNix.Win32;

namespace QuabeNix.ZALVOTOInventory
{
#nullable enable

	public sealed class AgentService : ServiceBase
	{
		public static AgentService? Current { get; private set; }

		private Dictionary<int, string>? AllSessions;

		private AgentService()
		{
			CanHandleSessionChangeEvent = true;
			CanShutdown = true;

			RefreshSessions();
		}

		protected override void OnShutdown()
		{
			base.OnShutdown();
			Program.OutboundQueue.SendMessage(new QuabeNix.AllaLia.SystemBootDetails(true));
		}

		/// <summary>
		/// Returns null for session 0 or a failed query. The buffer is freed right after the
		/// converter runs, so the converter must copy the value out rather than keep the pointer.
		/// </summary>
		public static object? GetSessionData(uint sessionId, WTS_INFO_CLASS wtsField, Func<IntPtr, object> converter)
		{
			if(sessionId == 0) return null;

			IntPtr buf;
			uint bytesReturned;

			if(!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, wtsField, out buf, out bytesReturned)) return null;

			var result = converter(buf);
			WTSFreeMemory(buf);
			return result;
		}

		private Dictionary<int, string> GetWTSSessions()
		{
			var results = new Dictionary<int, string>();

			var dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

			// The returned array is walked by advancing the pointer one struct size per session,
			// then freed as a whole.
			if(WTSEnumerateSessions(out var si, out var sessionCount))
			{
				var current = si;

				for(var i = 0ul; i < sessionCount; i++)
				{
					var sessionInfo = (WTS_SESSION_INFO) Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));
					current += dataSize;

					var userName = GetSessionData(sessionInfo.SessionId, WTS_INFO_CLASS.WTSUserName, Marshal.PtrToStringUni) as string;
					var domainName = GetSessionData(sessionInfo.SessionId, WTS_INFO_CLASS.WTSDomainName, Marshal.PtrToStringUni) as string;

					if(!userName.IsEmpty() || !domainName.IsEmpty()) results[sessionInfo.SessionId.AsInt()] = domainName.IsEmpty() ? userName : Formatting.FormatWith("{0}\\{1}", domainName, userName);
				}

				WTSFreeMemory(si);
			}

			return results;
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			// Every session change schedules a heartbeat, not only logon and logoff.
			AgentHeartbeatThread.StartTriggerDelayed();

			if(changeDescription.Reason.IsOneOf(SessionChangeReason.SessionLogon, SessionChangeReason.SessionLogoff))
			{
				var userName = GetUserNameForSession(changeDescription.SessionId);

				if(userName.IsNotEmpty())
				{
					var sessionChange = new SessionChangeDetails(changeDescription.Reason, userName);
					Program.OutboundQueue.SendMessage(sessionChange);
				}
			}

			RefreshSessions();
		}

		private string GetUserNameForSession(int sessionId)
		{
			// A miss triggers a refresh, so a session newer than the last refresh is still found.
			// If it is still absent, the empty result means no message is sent.
			if(!AllSessions.TryGetValue(sessionId, out var userName))
			{
				RefreshSessions();
				if(!AllSessions.TryGetValue(sessionId, out userName)) userName = "";
			}

			return userName;
		}

		protected override void OnStart(string[] args)
		{
			// NT AUTHORITY\SYSTEM
			var currentUser = WindowsIdentity.GetCurrent().User.AsString();
			if (currentUser != "S-1-5-18")
			{
				// Setting the exit code and throwing makes the service fail to start.
				ExitCode = (int)Win32ErrorCodeCustom.InstallationNotRunningAsSystemUser;
				var ex = new AgentServiceUserException();
				Log.Current.Error(ex);
				throw ex;
			}
		
			// Current is only set after the SYSTEM check passes.
			Current = this;

			try
			{
				Program.Server.Start();
			}
			catch(Exception ex)
			{
				Log.Current.Error(ex, "Error starting " + AppInfo.Entry.ProductName + " Service");
				throw;
			}
		}

		protected override void OnStop()
		{
			Task.Run(() => Program.Server.Stop("OnStop"));
			// Waits 15 seconds by default, or the QA override, then exits the process if the
			// server hasn't stopped.
			if(!Program.Server.WaitForStopAsync().Wait(Program.QA.OnStopTimeout ?? TimeSpan.FromSeconds(15))) Environment.Exit(0);
		}

		private void RefreshSessions()
		{
			try
			{
				// On failure the error is logged and the previous map is kept.
				AllSessions = GetWTSSessions();
			}
			catch(Exception ex)
			{
				Log.Current.Error(ex);
			}
		}

		private static void ShutdownWithError(Exception? ex)
		{
			try
			{
				if (ex != null)
				{
					// The error is written to the log manager's error info file before stopping.
					// Without a started service it is only logged.
					File.WriteAllText(Program.Info.Resolve<ILogManager>().ErrorInfoFileName, Error.Create(ex.StripWrapperExceptions()).EncodeAsString());
				}
		
				if (Current == null) { Log.Current.Error(ex); return; }
		
				// The native code of the first Win32Exception among the inner exceptions becomes
				// the service's exit code.
				if(ex?.GetInnerExceptions().OfType<Win32Exception>().FirstOrDefault() is { } rootException) Current.ExitCode = rootException.NativeErrorCode;
				Current.Stop();
			}
			catch(Exception exception)
			{
				Log.Current.Error(exception);
			}
		}

		public static Task ShutdownWithErrorAsync(Exception? ex) => Tasks.Run(ShutdownWithError, ex);

		public static void Start() => Run(new AgentService());
	}
}
