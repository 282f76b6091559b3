// Stand-in for the support upload site (part of the cloud agent API stand-in).
// Placeholder: the support upload endpoint is written by the support work.

namespace QuabeNix.Stubs.AgentApiSite;

internal static class SupportUpload
{
    /// <summary>Answers the request when it is a support upload; false when it is not one.</summary>
    public static bool TryHandle(System.Net.HttpListenerContext context) => false;
}
