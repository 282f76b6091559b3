using System.Net;

namespace QuabeNix.QA;

/// <summary>QA-only switches.</summary>
public static class QAMode
{
    public static class Inventory
    {
        public static class Agent
        {
            public static string StatusOverride { get; set; }
        }
    }

    /// <summary>The address of the local debug site (the "Agent" site, a stand-in of the cloud agent API).</summary>
    public const string DebugSiteUrl = "http://localhost:5555/";

    /// <summary>True when something answers HTTP on the debug site's address.</summary>
    public static bool IsDebugSiteRunning(string name)
    {
        var request = WebRequest.CreateHttp(DebugSiteUrl);
        request.Method = "HEAD";
        request.Timeout = 2000;
        request.Proxy = null;
        try
        {
            using (request.GetResponse())
                return true;
        }
        catch (WebException ex)
        {
            // An error status still means the site answered.
            ex.Response?.Dispose();
            return ex.Response != null;
        }
    }
}
