/*
 * Reports agent and system lifecycle events to the outbound message queue: service start and stop,
 * system shutdown, boot time changes, and user logon and logoff. A cache of session id to user
 * name is built from the Windows Terminal Services session list. It is refreshed at construction
 * and after each session change, so a user who logs off quickly can still be named from the cached
 * entry. Boot time is compared with the value stored in the agent database, so a boot message goes
 * out once per new boot.
 */
namespace QuabeNix.AllaLia
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using QuabeNix.Win32;
    using Diagnostics;
    using Win32;

    // For info on how the WTS session API works, see here: https://docs.microsoft.com/en-us/windows/desktop/TermServ/querying-for-information
    // The idea here is that if a user logs on and off instantly, and we can't query session info, we may never notify
    // the IDG of that user having logged on.
    internal class SessionEvents : ISessionEvents
    {
        private Dictionary<int, string> _allSessions;

        public SessionEvents([NotNull] IAgentDataManager database,
                             IAgentOutboundMessageQueue outboundMessageQueue)
        {
            Database = database;
            OutboundMessageQueue = outboundMessageQueue;
            RefreshSessions();
        }

        [NotNull]
        private IAgentDataManager Database { get; }

        [NotNull]
        private IAgentOutboundMessageQueue OutboundMessageQueue { get; }

        /// <summary>
        /// Boot time comes from the event log, falling back to WMI's LastBootUpTime, and is
        /// compared in UTC with the stored setting. On the first run only the setting is stored.
        /// Later, a value that differs is stored and sent as a boot message, and an unchanged value
        /// sends nothing. Errors are logged and swallowed.
        /// </summary>
        public void LogBootTime()
        {
            try
            {
                DateTime bootTime;
                if (EventLogHelper.TryGetLocalBootUpTimeFromEventLog(out bootTime))
                {
                    bootTime = bootTime.AsUniversalTime();
                }
                else
                {
                    bootTime = Wmi.QueryOne("select LastBootUpTime from Win32_OperatingSystem")["LastBootUpTime"].Reflect()
                                  .AsDateTime()
                                  .AsUniversalTime();
                }

                var lastBootUpTime = Database.ReadSetting("LastBootUpTime");
                if (lastBootUpTime.IsEmpty())
                {
                    Database.WriteSetting("LastBootUpTime", bootTime.ToRoundTripString());
                }
                else if (lastBootUpTime.Reflect().AsDateTime().AsUniversalTime() != bootTime)
                {
                    Database.WriteSetting("LastBootUpTime", bootTime.ToRoundTripString());
                    OutboundMessageQueue.Enqueue(new SystemBootDetails(isShutdown: false, eventTime: bootTime));
                }
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
        }

        /// <summary>
        /// Session id 0 returns null without a query, and so does a failed query. The converter
        /// must copy out what it needs, because the buffer is freed right after it returns.
        /// </summary>
        public object GetSessionData(uint sessionId, WTS_INFO_CLASS wtsField, Func<IntPtr, object> converter)
        {
            if (sessionId <= 0)
            {
                return null;
            }

            if (!Win32.WTSQuerySessionInformation(Win32.WTS_CURRENT_SERVER_HANDLE,
                                                  sessionId,
                                                  wtsField,
                                                  out var lpBuffer,
                                                  out var _))
            {
                return null;
            }

            var retVal = converter(lpBuffer);
            Win32.WTSFreeMemory(lpBuffer);

            return retVal;
        }

        public void OnServiceStart()
        {
            OutboundMessageQueue.Enqueue(AgentStartStopDetails.CreateStartEvent());
        }

        public void OnSystemShutdown()
        {
            OutboundMessageQueue.Enqueue(new SystemBootDetails(true));
        }

        /// <summary>
        /// Only logon and logoff are reported, and only when a user name is found. The cache is
        /// refreshed after every change reason so later events see current sessions.
        /// </summary>
        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason.IsOneOf(SessionChangeReason.SessionLogon, SessionChangeReason.SessionLogoff))
            {
                var userName = GetUserNameForSession(changeDescription.SessionId);
                if (userName.IsNotEmpty())
                {
                    var message = new SessionChangeDetails(changeDescription.Reason, userName);
                    OutboundMessageQueue.Enqueue(message);
                }
            }

            RefreshSessions();
        }

        public void OnServiceStop()
        {
            OutboundMessageQueue.Enqueue(AgentStartStopDetails.CreateStopEvent());
        }

        /// <summary>
        /// On a cache miss the sessions are read again once. If the id is still unknown, an empty
        /// string is returned, which OnSessionChange treats as no user.
        /// </summary>
        private string GetUserNameForSession(int sessionId)
        {
            if (!_allSessions.TryGetValue(sessionId, out var username))
            {
                RefreshSessions();
                if (!_allSessions.TryGetValue(sessionId, out username))
                {
                    username = "";
                }
            }

            return username;
        }

        private Dictionary<int, string> GetWtsSessions()
        {
            var sessions = new Dictionary<int, string>();
            // The API returns one contiguous array, so each entry is read at the current pointer,
            // which then advances by the marshalled struct size. For example, three sessions are
            // read at offsets 0, size and twice size from the start.
            var size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            var count = 0U;
            if (Win32.WTSEnumerateSessions(out var sessionInfoPtr, out count))
            {
                var current = sessionInfoPtr;
                for (var i = 0UL; i < count; i++)
                {
                    var sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));

                    current += size;

                    var userName = GetSessionData(sessionInfo.SessionId, WTS_INFO_CLASS.WTSUserName, Marshal.PtrToStringUni) as string;
                    var domainName = GetSessionData(sessionInfo.SessionId, WTS_INFO_CLASS.WTSDomainName, Marshal.PtrToStringUni) as string;

                    if (!userName.IsEmpty() || !domainName.IsEmpty())
                    {
                        sessions[sessionInfo.SessionId.AsInt()] = domainName.IsEmpty() ? userName : $@"{domainName}\{userName}";
                    }
                }

                // The array is freed only after all entries and their name queries are done.
                Win32.WTSFreeMemory(sessionInfoPtr);
            }

            return sessions;
        }

        /// <summary>
        /// If the enumeration throws, the error is logged and the previous cache is kept.
        /// </summary>
        private void RefreshSessions()
        {
            try
            {
                _allSessions = GetWtsSessions();
            }
            catch (Exception ex)
            {
                Log.Current.Error(ex);
            }
        }
    }
}
