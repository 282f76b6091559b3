// Stands in for the support site's upload endpoint (the default of SupportUploadUrl in AllaLia.exe.config,
// https://support.example/upload), to which "AllaLia.exe senddatabase <code>" posts its support zip.
// POST /support/upload?code=<code> stores the zip under SupportUploads/<code>/ beside the site's program and
// answers the ticket link; GET /support/tickets/<code> lists what that code holds.

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace QuabeNix.Stubs.AgentApiSite;

internal static class SupportUpload
{
    private static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SupportUploads");

    /// <summary>Answers the request when it is a support upload or ticket look-up; false when it is not one.</summary>
    public static bool TryHandle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "POST" && path == "/support/upload")
        {
            Upload(context);
            return true;
        }

        if (request.HttpMethod == "GET" && path.StartsWith("/support/tickets/"))
        {
            var code = Uri.UnescapeDataString(path.Substring("/support/tickets/".Length));
            Answer(context, 200, Describe(code));
            return true;
        }

        return false;
    }

    private static void Upload(HttpListenerContext context)
    {
        var code = context.Request.QueryString["code"];
        if (string.IsNullOrEmpty(code) || code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || code.StartsWith("."))
        {
            Answer(context, 400, "A support code is required.");
            return;
        }

        var folder = Directory.CreateDirectory(Path.Combine(Folder, code));
        var file = Path.Combine(folder.FullName, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".zip");
        using (var target = File.Create(file))
        {
            context.Request.InputStream.CopyTo(target);
        }

        Console.WriteLine($"Support upload for code {code}: {file}");
        Console.WriteLine(Entries(file));
        var ticket = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/support/tickets/" + Uri.EscapeDataString(code);
        Answer(context, 200, ticket);
    }

    private static string Describe(string code)
    {
        var folder = new DirectoryInfo(Path.Combine(Folder, code));
        if (code.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !folder.Exists)
        {
            return $"Support code {code}: no uploads.";
        }

        return $"Support code {code}:" + Environment.NewLine +
               string.Join(Environment.NewLine, folder.GetFiles("*.zip").Select(file => file.FullName + Environment.NewLine + Entries(file.FullName)));
    }

    private static string Entries(string zipFile)
    {
        using (var zip = ZipFile.OpenRead(zipFile))
        {
            return string.Join(Environment.NewLine, zip.Entries.Select(entry => $"    {entry.FullName} ({entry.Length} bytes)"));
        }
    }

    private static void Answer(HttpListenerContext context, int status, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
