/*
 * Service lifecycle: startup, stop, asynchronous restart, and a timed wait for stop that returns a
 * bool.
 */
using System;
using System.Threading.Tasks;

namespace QuabeNix.AllaLia
{
    internal interface IAgentService
    {
        Task RestartServiceAsync();

        void Startup();

        void StopService();

        bool WaitForStop(TimeSpan timeout);
    }
}
