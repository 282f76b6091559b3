using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace QuabeNix.SupportDatabase;

/// <summary>An export of the Windows Application event log (wevtutil), where the installer writes its errors.</summary>
public sealed class ApplicationEventLogSupportItem : ISupportDatabaseItem
{
    private readonly string _wevtutil = Path.Combine(Environment.SystemDirectory, "wevtutil.exe");

    /// <summary>Only where Windows' export tool is there.</summary>
    public bool CanUpload => File.Exists(_wevtutil);

    public string Caption => "Application event log (Application.evtx)";

    public async Task ExecuteAsync(ISupportDatabaseProcessor processor)
    {
        var file = new FileInfo(Path.Combine(TempFolder.User.Process.Name, "Application.evtx"));
        file.Delete();
        using (var process = Process.Start(new ProcessStartInfo(_wevtutil, "epl Application " + file.FullName.SurroundWithQuotes())
               {
                   UseShellExecute = false,
                   CreateNoWindow = true
               }))
        {
            await Task.Run(() => process.WaitForExit());
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"wevtutil failed to export the Application event log (exit code {process.ExitCode}).");
            }
        }

        await processor.AddFileAsync(file);
        file.Delete();
    }
}
