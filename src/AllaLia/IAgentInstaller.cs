/*
 * Installs an agent version from a download URL and bytes, installs a debug build from an optional
 * config file, and uninstalls, with or without a request.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace QuabeNix.AllaLia
{
    internal interface IAgentInstaller
    {
        Task DownloadAndInstallAsync(string downloadUrl, ImmutableArray<byte> bytes, System.Version newVersion);

        void InstallDebug([CanBeNull] string configFileName);

        Task UninstallAsync([NotNull] AgentUninstallRequest uninstall);

        Task UninstallAsync();
    }
}
