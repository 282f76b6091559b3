/*
 * Hooks for service start and stop, session changes and system shutdown, plus boot time logging.
 */
using System.ServiceProcess;

namespace QuabeNix.AllaLia
{
    internal interface ISessionEvents
    {
        void LogBootTime();

        void OnServiceStart();

        void OnServiceStop();

        void OnSessionChange(SessionChangeDescription changeDescription);

        void OnSystemShutdown();
    }
}
