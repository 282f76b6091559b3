using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using QuabeNix.AllaLia.SupportDatabase;
using QuabeNix.SupportDatabase;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

/// <summary>senddatabase; the test App.config points the upload at http://localhost:5597/support/upload.</summary>
public class SupportDatabaseTests
{
    private const string Site = "http://localhost:5597/support/";

    [Fact]
    public void SendDatabaseZipsTheItemsUploadsThemAndPrintsTheTicketLink()
    {
        // The prefix is the one App.config uploads to. The listener answers a single request.
        using var listener = new HttpListener { Prefixes = { Site } };
        listener.Start();
        var upload = Task.Run(() =>
        {
            var context = listener.GetContext();
            var zip = new MemoryStream();
            context.Request.InputStream.CopyTo(zip);
            // The link is built from the code query parameter, so finding tickets/12345 in the
            // output shows the code reached the site.
            var ticket = Encoding.UTF8.GetBytes(Site + "tickets/" + context.Request.QueryString["code"]);
            context.Response.OutputStream.Write(ticket, 0, ticket.Length);
            context.Response.Close();
            return new ZipArchive(zip).Entries.Select(entry => entry.FullName).ToArray();
        });

        // The upload task returns the zip's entry names so the test can assert on them.
        var output = Run("12345");

        Assert.Contains("\tAgent database (Agent.db)", output);
        Assert.Contains("Success", output);
        Assert.Contains(Site + "tickets/12345", output);
        Assert.Contains(upload.Result, name => name.EndsWith("/Agent.db"));
    }

    [Fact]
    public void WithoutCodeNothingIsZippedOrUploaded()
    {
        // No program start is needed, so the refusal has to come before anything that would need
        // one.
        var output = Run(null, initialize: false);

        Assert.Contains(SharedStrings.Error_Support_Code_Is_Required_to_Upload, output);
        Assert.DoesNotContain("will be uploaded", output);
        Assert.DoesNotContain(SharedStrings.Error_Database_Upload_Failed, output);
    }

    [Fact]
    public void WhenTheSiteIsDownTheZipIsKeptToSendByHand()
    {
        // No listener runs here, so the upload fails.
        var lines = Run("12345").Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        var failed = Array.IndexOf(lines, SharedStrings.Error_Database_Upload_Failed);
        var prompt = Array.IndexOf(lines, SharedStrings.Prompt_Database_Upload_Please_Send_Following_Files);
        Assert.True(failed >= 0 && prompt > failed);
        Assert.Contains(lines.Skip(failed).Take(prompt - failed), line => line.StartsWith("\t"));
        // The zip's path is on the line after the prompt.
        var zipFile = lines[prompt + 1].Trim();
        Assert.True(File.Exists(zipFile));
        File.Delete(zipFile);
    }

    /// <summary>What Program does for "senddatabase code", with the console captured.</summary>
    private static string Run(string code, bool initialize = true)
    {
        if (initialize)
        {
            ConfigTests.StartProgram();
        }

        // Console.Out is put back in finally, so a failing send does not leave later tests writing
        // into this StringWriter.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            SupportDatabaseApplicationProvider.ExecuteSendDatabase(code).Wait();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }
}
