using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeNix.Agent;
using QuabeNix.Data;
using QuabeNix.Stubs.AgentApiSite;

namespace QuabeNix.AllaLia.Tests;

/// <summary>
/// The agent API stand-in with a server key of its own, and the agent configured for it, reaching it
/// through its external connection. What an earlier run left in the agent's outbound queue arrives too.
/// </summary>
internal sealed class TestSite : IDisposable
{
    private readonly BlockingCollection<object> _received = new();

    private readonly IClientStatus _status;

    public TestSite()
    {
        var serverKey = RsaPrivateKey.Create();
        Agent = MessagingTests.Configure(serverKey);
        _status = Program.Info.Resolve<IClientStatus>();
        _status.SetExternal(new TimeoutException("internal server down"));
        Api = new AgentApi(serverKey, TimeSpan.FromMinutes(1), TextWriter.Null);
        Api.Received += (agent, message) => _received.Add(message);
        Api.Start();
    }

    public IAgentProgram Agent { get; }

    public AgentApi Api { get; }

    /// <summary>Every message taken so far, in the order the site received them.</summary>
    public List<object> Taken { get; } = new();

    /// <summary>
    /// Takes the received messages until one of the type fits. A failed send ends the agent's pass, so while
    /// nothing arrives the agent is asked to post again through its trigger file, as the site's commands do.
    /// </summary>
    public T WaitFor<T>(Func<T, bool> fits)
    {
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (DateTime.UtcNow < deadline)
        {
            if (!_received.TryTake(out var message, TimeSpan.FromSeconds(20)))
            {
                File.WriteAllText(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, AgentFileWatchTrigger.FileName), DateTime.Now.ToString("o"));
                continue;
            }

            Taken.Add(message);
            if (message is T fitting && fits(fitting))
                return fitting;
        }

        throw new TimeoutException($"The site received no fitting {typeof(T).Name}; it received {string.Join(", ", Taken.Select(AgentApi.Describe))}");
    }

    public void Dispose()
    {
        Api.Dispose();
        _status.SetInternal();
    }
}
