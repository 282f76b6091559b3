using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using QuabeNix.AllaLia.Deploy;
using QuabeNix.Data;
using QuabeNix.Integration;
using QuabeNix.Protocol;
using QuabeNix.Serialization;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

/// <summary>Deployments through the agent's inbound queue and DeployRunner into the DeployService stand-in.</summary>
public sealed class DeployTests
{
    private static readonly string DataFolder = AppInfo.Entry?.ProductCommonAppDataFolder;

    // The stand-in, built beside the tests.
    private static DeployRunnerProgramFiles RunnerFiles() =>
        new(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory), "1.0", "DeployService.exe");

    private static string MessageQueue(string name) =>
        Path.Combine(DatabaseManager.Current.Config.DatabaseFile.DirectoryName, "MessageQueues", name);

    private static List<IAgentMessage> Outbound() =>
        Directory.GetFiles(MessageQueue("Outbound"), "*.msg")
                 .Select(f => Streamer.Deserialize<IAgentMessage>(Streamer.Deserialize<BundledMessage>(File.ReadAllBytes(f), false).Data, false))
                 .ToList();

    private static string Output(DeployWithAgentResponse response) => Encoding.UTF8.GetString(Compression.DecompressFromGzip(response.Data));

    private static DeployWithAgentResponse WaitForResponse(long deploymentId)
    {
        for (var i = 0; i < 300; i++, Thread.Sleep(200))
        {
            var response = Outbound().OfType<DeployWithAgentResponse>().LastOrDefault(r => r.DeploymentId?.Value == deploymentId);
            if (response != null)
                return response;
        }
        throw new TimeoutException($"No DeployWithAgentResponse for deployment {deploymentId}");
    }

    private static void WaitForEmptyInboundQueue()
    {
        for (var i = 0; i < 100 && Directory.GetFiles(MessageQueue("Inbound"), "*.msg").Any(); i++)
            Thread.Sleep(200);
        Assert.Empty(Directory.GetFiles(MessageQueue("Inbound"), "*.msg"));
    }

    [Fact]
    public void ADeployRunsTheCommandInTheRunnerAndSendsItsOutput()
    {
        var program = ConfigTests.StartProgram();
        var files = RunnerFiles();

        program.InboundMessageQueue.Enqueue(new DeployWithAgentRequest(Encoding.UTF8.GetBytes("echo deployed; exit 3"), new DeploymentId(501), files));

        var output = Output(WaitForResponse(501));
        Assert.Contains("deployed", output);
        Assert.Contains("Exit code: 3", output);
        Assert.True(File.Exists(Path.Combine(DataFolder, "Deploy", "DeployService.exe")));
        Assert.Contains(Outbound().OfType<AgentHeartbeat>(), h => h.ProgramFilesHash == files.Hash);
        Assert.Equal(files.Hash, DeployRunner.LocalProgramFilesHash);
        WaitForEmptyInboundQueue();
        Assert.False(File.Exists(Path.Combine(DataFolder, "DeployWithAgentRequest.db")));
    }

    [Fact]
    public void APendingDeployLeftByAStoppedAgentRunsAgain()
    {
        ConfigTests.StartProgram();
        var runner = (DeployRunner)Program.Info.Resolve<IDeployRunner>();
        runner.UpdateRunnerProgramFiles(RunnerFiles());
        program().Database.SetLastDeployRunnerId(new DeploymentId(502));
        File.WriteAllText(Path.Combine(DataFolder, "DeployWithAgentRequest.db"), "echo again");

        runner.EnqueuePendingDeployWithAgentRequest();

        Assert.Contains("again", Output(WaitForResponse(502)));
        WaitForEmptyInboundQueue();

        static IAgentProgram program() => Program.Info.Resolve<IAgentProgram>();
    }

    [Fact]
    public void ARunnerThatCannotBeLoadedAnswersWithTheError()
    {
        var program = ConfigTests.StartProgram();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(folder.FullName, "DeployService.exe"), "not an assembly");
        try
        {
            program.InboundMessageQueue.Enqueue(new DeployWithAgentRequest(Encoding.UTF8.GetBytes("echo never"), new DeploymentId(503), new DeployRunnerProgramFiles(folder, "0", null)));

            var error = Streamer.Deserialize<ProtocolError>(WaitForResponse(503).Data, false);
            Assert.ThrowsAny<BadImageFormatException>(error.Throw);
            WaitForEmptyInboundQueue();
        }
        finally
        {
            folder.Delete(true);
            File.Delete(Path.Combine(DataFolder, "Deploy", "DeployService.exe"));
        }
    }

    [Fact]
    public void AFileNameOutsideTheDeployFolderIsRefused()
    {
        ConfigTests.StartProgram();
        var files = RunnerFiles();
        var data = Compression.CompressToGzip(new byte[] { 1 });
        typeof(DeployRunnerProgramFiles).GetField("<Files>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(files, new Dictionary<string, byte[]> { { "../DeployTests.outside", data }, { "DeployTests.inside", data } });

        ((DeployRunner)Program.Info.Resolve<IDeployRunner>()).UpdateRunnerProgramFiles(files);

        Assert.False(File.Exists(Path.Combine(DataFolder, "DeployTests.outside")));
        Assert.True(File.Exists(Path.Combine(DataFolder, "Deploy", "DeployTests.inside")));
        File.Delete(Path.Combine(DataFolder, "Deploy", "DeployTests.inside"));
    }

    [Fact]
    public void IntegrationJsonParsesObjectsAndGivesNullForBadText()
    {
        var map = Assert.IsType<TransferMap>(TransferFormat.Json.ParseOrDefault("{\"a b\":[1.5,true,null,\"x\\\"\"]}"));

        Assert.Equal("{\"a b\":[1.5,true,null,\"x\\\"\"]}", map.AsJson);
        Assert.IsType<TransferNull>(TransferFormat.Json.ParseOrDefault("{\"a\":"));
    }
}
