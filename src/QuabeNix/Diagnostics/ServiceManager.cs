using System;

namespace QuabeNix.Diagnostics;

public static class ServiceManager
{
    public static void Install(string name, string displayName, string commandLine, string description, string machineName) => throw new NotSupportedException();
    public static bool IsInstalled(string name, string machineName = null) => throw new NotSupportedException();
    public static void SetServiceAutoStart(string name, string machineName = null) => throw new NotSupportedException();
    public static void Start(string name, TimeSpan timeout, string[] args, string machineName) => throw new NotSupportedException();
    public static bool TryStart(string name, TimeSpan timeout) => throw new NotSupportedException();
    public static bool TryStop(string name, TimeSpan timeout) => throw new NotSupportedException();
    public static void Uninstall(string name, string machineName) => throw new NotSupportedException();
}
