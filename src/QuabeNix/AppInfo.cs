namespace QuabeNix;

public static class AppInfo
{
    public static ApplicationEntryInfo Entry { get; }
    public static bool IsDebug { get; }
    public static bool IsDebugOrQAMode { get; }
    public static bool IsIntegrationTesting { get; }
    public static bool IsQAMode { get; }
}
