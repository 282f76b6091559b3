// Stand-in for the cloud agent API's deployments (see AgentApi.cs). `deploy <command line>` queues a
// DeployWithAgentRequest whose DeployFiles are the deploy runner stand-in (DeployService.exe, built
// beside this site) and whose data is the command line; the agent's deploy responses are printed
// with the output they carry. `deployfiles?version=` answers the download link of the runner's cab
// for that version (DeployService.<version>.cab beside this site) or, with no such cab, nothing.

using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using QuabeNix.AllaLia;
using QuabeNix.Data;
using QuabeNix.Protocol;
using QuabeNix.Serialization;

namespace QuabeNix.Stubs.AgentApiSite;

internal static class Deploy
{
    private const string Runner = "DeployService.exe";

    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    private static long _deployments = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

    public static DeployWithAgentRequest Request(string commandLine)
    {
        var version = AssemblyName.GetAssemblyName(Path.Combine(Folder, Runner)).Version.ToString();
        var files = new DeployRunnerProgramFiles(new DirectoryInfo(Folder), version, Runner);
        return new DeployWithAgentRequest(Encoding.UTF8.GetBytes(commandLine), new DeploymentId(Interlocked.Increment(ref _deployments)), files);
    }

    /// <summary>The runner's output (gzip text), or the error the agent sent instead.</summary>
    public static string Output(DeployWithAgentResponse response)
    {
        if (Compression.IsGzipBytes(response.Data))
            return Encoding.UTF8.GetString(Compression.DecompressFromGzip(response.Data)).TrimEnd();
        try
        {
            Streamer.Deserialize<ProtocolError>(response.Data, false).Throw();
            return "";
        }
        catch (Exception ex)
        {
            return $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>GET /deployfiles?version=v answers the cab's link; GET /deployfiles/name sends the cab.</summary>
    public static void AnswerFiles(HttpListenerContext context, Action<string> print)
    {
        var name = context.Request.Url.AbsolutePath.Substring("/deployfiles".Length).Trim('/');
        byte[] answer;
        if (name.Length == 0)
        {
            var version = context.Request.QueryString["version"];
            var cab = $"DeployService.{version}.cab";
            var link = File.Exists(Path.Combine(Folder, cab)) ? $"{AgentApi.Url}deployfiles/{cab}" : "";
            print($"agent asked for the deploy runner {version}: " + (link.Length > 0 ? link : $"no {cab} here, answered no link"));
            answer = Encoding.UTF8.GetBytes(link);
        }
        else
        {
            answer = File.ReadAllBytes(Path.Combine(Folder, Path.GetFileName(name)));
        }
        context.Response.OutputStream.Write(answer, 0, answer.Length);
    }
}
