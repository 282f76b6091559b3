using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using QuabeNix.Data;
using QuabeNix.QA;
using QuabeNix.Serialization;

namespace QuabeNix.Cloud;

/// <summary>
/// Client of the cloud agent API. Submit posts the serialized bundle to {base}agent with the
/// agent's id, public key and signature over the body in headers; the body of the answer is
/// the server's serialized bundle (or empty). The base address is the local debug site when it
/// runs, otherwise the cloud.
/// </summary>
public abstract class ExternalClientConnection
{
    public const string CloudUrl = "https://agentapi.example/";

    private readonly Guid AgentId;

    private readonly IRsaPrivateKey PrivateKey;

    protected ExternalClientConnection(Guid agentId, IRsaPrivateKey privateKey)
    {
        AgentId = agentId;
        PrivateKey = privateKey;
    }

    public static string BaseUrl => QAMode.IsDebugSiteRunning("Agent") ? QAMode.DebugSiteUrl : CloudUrl;

    /// <summary>Throws on a transport error or an error status.</summary>
    protected ExternalClientResponse Submit(IBundledMessage message, WebHeaderCollection headers)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var body = message == null ? new byte[0] : new Streamer().Serialize(message);

        var request = WebRequest.CreateHttp(BaseUrl + "agent");
        request.Method = "POST";
        request.ContentType = "application/octet-stream";
        request.Headers.Add(headers);
        request.Headers["AgentId"] = AgentId.ToString();
        request.Headers["PublicKey"] = PrivateKey.PublicKey.ToXml().ToString(SaveOptions.DisableFormatting).Utf8Encode().Base64Encode();
        request.Headers["Signature"] = PrivateKey.Sign(body).Base64Encode();
        request.ContentLength = body.Length;
        using (var stream = request.GetRequestStream())
            stream.Write(body, 0, body.Length);

        using var response = (HttpWebResponse)request.GetResponse();
        using var content = new MemoryStream();
        using (var stream = response.GetResponseStream())
            stream.CopyTo(content);

        var bundle = content.Length == 0 ? null : Streamer.Deserialize<IBundledMessage>(content.ToArray(), false);
        return new ExternalClientResponse(bundle, response.Headers);
    }
}
