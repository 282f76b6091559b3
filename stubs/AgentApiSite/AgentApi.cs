// Stand-in for the cloud agent API at http://localhost:5555/: receives the bundles the agent
// posts (QuabeNix.Cloud.ExternalClientConnection), checks the agent's signature, prints every
// message, and answers with the heartbeat interval and a bundle signed with the server key that
// holds the next message queued for the agent (or none).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.Serialization;

namespace QuabeNix.Stubs.AgentApiSite;

public sealed class AgentApi : IDisposable
{
    public const string Url = "http://localhost:5555/";

    private readonly HttpListener Listener = new HttpListener();

    private readonly IRsaPrivateKey Key;

    private readonly TimeSpan HeartbeatInterval;

    private readonly TextWriter Output;

    private readonly Queue<(Guid Guid, IAgentMessage Message)> Pending = new Queue<(Guid, IAgentMessage)>();

    // The server's messages each agent has been sent and that are not withdrawn.
    private readonly List<(Guid Guid, IAgentMessage Message)> Outstanding = new List<(Guid, IAgentMessage)>();

    // The public key each agent signed with first (trusted on first use).
    private readonly Dictionary<Guid, string> AgentKeys = new Dictionary<Guid, string>();

    public AgentApi(IRsaPrivateKey key, TimeSpan heartbeatInterval, TextWriter output)
    {
        Key = key;
        HeartbeatInterval = heartbeatInterval;
        Output = output;
        Listener.Prefixes.Add(Url);
    }

    /// <summary>Raised for every message an agent sends, after it has been printed.</summary>
    public event Action<Guid, object> Received;

    public void Start()
    {
        Listener.Start();
        Listener.BeginGetContext(OnContext, null);
    }

    /// <summary>Queues a message for the agent; it goes out with the answer to the agent's next post.</summary>
    public Guid Queue(IAgentMessage message)
    {
        var guid = Guid.NewGuid();
        lock (Pending)
            Pending.Enqueue((guid, message));
        return guid;
    }

    /// <summary>Takes back the messages of the type: unsent ones are dropped, sent ones leave the outstanding list.</summary>
    public int Withdraw<T>()
    {
        lock (Pending)
        {
            var keep = Pending.Where(p => !(p.Message is T)).ToList();
            var count = Pending.Count - keep.Count + Outstanding.RemoveAll(o => o.Message is T);
            Pending.Clear();
            keep.ForEach(Pending.Enqueue);
            return count;
        }
    }

    public void Dispose() => Listener.Close();

    private void OnContext(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = Listener.EndGetContext(result);
            Listener.BeginGetContext(OnContext, null);
        }
        catch (Exception) when (!Listener.IsListening)
        {
            return;
        }

        try
        {
            Dispatch(context);
        }
        catch (Exception ex)
        {
            Print($"error answering {context.Request.Url}: {ex.Message}");
            context.Response.StatusCode = 500;
        }
        finally
        {
            context.Response.Close();
        }
    }

    private void Dispatch(HttpListenerContext context)
    {
        if (SupportUpload.TryHandle(context))
            return;

        var path = context.Request.Url.AbsolutePath.TrimEnd('/');
        if (path == "/agent" && context.Request.HttpMethod == "POST")
            HandleAgentPost(context);
        else if (path.StartsWith("/deployfiles"))
            Deploy.AnswerFiles(context, Print);
        else if (path == "" && context.Request.HttpMethod == "HEAD")
            context.Response.StatusCode = 200; // no body: the agent reads its next answer on the same connection
        else if (path == "")
            Answer(context.Response, 200, "Agent API stand-in");
        else
            Answer(context.Response, 404, "Not found");
    }

    private void HandleAgentPost(HttpListenerContext context)
    {
        var request = context.Request;
        var body = ReadAll(request.InputStream);
        var agentId = Guid.Parse(request.Headers["AgentId"]);
        var agentKey = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["PublicKey"]));
        var signature = Convert.FromBase64String(request.Headers["Signature"]);

        if (request.Headers["ServerPublicKey"] != Convert.ToBase64String(Key.PublicKey.Serialize()))
        {
            Refuse(context, agentId, "it trusts another server key (configure it with this site's config file)");
            return;
        }

        lock (AgentKeys)
        {
            if (!AgentKeys.TryGetValue(agentId, out var knownKey))
                AgentKeys[agentId] = knownKey = agentKey;
            if (knownKey != agentKey || !ServerKey.Verify(XElement.Parse(agentKey), body, signature))
            {
                Refuse(context, agentId, "its signature does not verify with the agent's key");
                return;
            }
        }

        if (body.Length > 0)
        {
            var bundle = Streamer.Deserialize<BundledMessage>(body, false);
            if (bundle.Data.Length > 0)
            {
                var message = Streamer.Deserialize<object>(bundle.Data, false);
                Print($"agent {agentId}: {Describe(message)}");
                if (ScanResult.Describe(message) is { } scan)
                    Print(scan);
                Received?.Invoke(agentId, message);
            }
        }

        context.Response.Headers["HeartbeatInterval"] = HeartbeatInterval.ToString();
        context.Response.ContentType = "application/octet-stream";
        var answer = new Streamer().Serialize(NextBundle(agentId));
        context.Response.OutputStream.Write(answer, 0, answer.Length);
    }

    /// <summary>The next queued message in a signed bundle, or an empty signed bundle; both list what is outstanding.</summary>
    private BundledMessage NextBundle(Guid agentId)
    {
        lock (Pending)
        {
            var next = Pending.Count > 0 ? Pending.Dequeue() : default;
            var data = next.Message == null ? new byte[0] : new Streamer().Serialize(next.Message);
            if (next.Message != null)
            {
                Outstanding.Add(next);
                Print($"sent {next.Message.GetType().Name} {next.Guid} to agent {agentId}");
            }

            var outstanding = new OutstandingMessages(Outstanding.Select(o => o.Guid));
            return new BundledMessage(next.Guid, agentId, next.Message?.GetType().Name ?? "Empty", data, Key.Sign(data), outstanding);
        }
    }

    private void Refuse(HttpListenerContext context, Guid agentId, string reason)
    {
        Print($"refused a post of agent {agentId}: {reason}");
        Answer(context.Response, 403, reason);
    }

    private static void Answer(HttpListenerResponse response, int status, string text)
    {
        response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(text);
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private void Print(string text)
    {
        lock (Output)
            Output.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");
    }

    /// <summary>The message's type and public properties; byte arrays by length, nested messages likewise.</summary>
    public static string Describe(object value) => value switch
    {
        null => "null",
        byte[] bytes => $"{bytes.Length} bytes",
        Exception ex => $"{ex.GetType().Name}: {ex.Message}",
        string text => text,
        _ when value.GetType().Assembly == typeof(IAgentMessage).Assembly && !value.GetType().IsEnum =>
            value.GetType().Name + " { " + string.Join(", ", value.GetType().GetProperties().Select(p => $"{p.Name} = {Describe(p.GetValue(value))}")) + " }",
        _ => value.ToString(),
    };
}
