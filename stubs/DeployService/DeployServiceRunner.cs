// Stands in for the sibling deploy product's runner, which the agent's DeployRunner loads from the
// agent's Deploy folder into an AppDomain through AppDomainIntegration. A deployment's data is a
// command line (UTF-8): the runner writes it to the pending-deploy file it is given (so an agent that
// stops meanwhile queues it again at its next start), runs it on this machine (sh on Unix, cmd.exe on
// Windows), sends its output and exit code back through the host as binary, and deletes the pending
// file, which ends the deployment in the agent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using QuabeNix.Integration;

namespace QuabeNix.DeployService;

public sealed class DeployServiceRunner : AppDomainIntegration.IRunner
{
    // The agent looks at the pending file every 5 s and notices its deletion only after it has once
    // seen the file, so the file stays at least this long.
    static readonly TimeSpan MinimumPendingTime = TimeSpan.FromSeconds(10);

    IDictionary<string, object> _values;
    AppDomainIntegration.IHost _host;

    public void Open(IDictionary<string, object> values, AppDomainIntegration.IHost host)
    {
        _values = values;
        _host = host;
    }

    public void Receive(Transfer message)
    {
        var data = message.BinaryValue;
        var pendingFile = (string)_values["PendingDeployWithAgentRequestFile"];
        File.WriteAllBytes(pendingFile, data);
        new Thread(() => Deploy(Encoding.UTF8.GetString(data), pendingFile)) { IsBackground = true }.Start();
    }

    void Deploy(string commandLine, string pendingFile)
    {
        var started = DateTime.UtcNow;
        try
        {
            _host.Send(new TransferBinary(Encoding.UTF8.GetBytes(Run(commandLine))));
        }
        catch (Exception e)
        {
            _host.Send(new TransferBinary(Encoding.UTF8.GetBytes(e.ToString())));
        }
        finally
        {
            var wait = MinimumPendingTime - (DateTime.UtcNow - started);
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            File.Delete(pendingFile);
        }
    }

    static string Run(string commandLine)
    {
        var unix = Environment.OSVersion.Platform == PlatformID.Unix;
        // sh reads the command line from its input, so it needs no quoting.
        var start = new ProcessStartInfo(unix ? "/bin/sh" : "cmd.exe", unix ? "-s" : "/c " + commandLine)
        {
            UseShellExecute = false,
            RedirectStandardInput = unix,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        var output = new StringBuilder();
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (unix)
        {
            process.StandardInput.WriteLine(commandLine);
            process.StandardInput.Close();
        }
        process.WaitForExit();
        lock (output)
            return output.Append("Exit code: ").Append(process.ExitCode).AppendLine().ToString();
    }
}
