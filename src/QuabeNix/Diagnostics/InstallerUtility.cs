using System.IO;

namespace QuabeNix.Diagnostics;

public static class InstallerUtility
{
    /// <summary>Deletes the agent installers left from earlier upgrades (AgentInstaller_*.exe) in the temp folders they are downloaded to.</summary>
    public static void CleanupDownloadsFolder()
    {
        foreach (var folder in new[] { TempFolder.User.App.Name, TempFolder.User.Process.Name })
            foreach (var file in Directory.GetFiles(folder, "AgentInstaller_*.exe"))
                FileSystem.TryDeleteFile(file);
    }
}
