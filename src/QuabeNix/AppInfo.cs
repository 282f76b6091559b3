using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace QuabeNix;

public static class AppInfo
{
    private static ApplicationEntryInfo _entry;

    /// <summary>The entry assembly: the one ApplicationRegistrar.RegisterEntryAssembly names, else the process's.</summary>
    public static ApplicationEntryInfo Entry
    {
        get => _entry ??= new ApplicationEntryInfo(Assembly.GetEntryAssembly());
        internal set => _entry = value;
    }

    /// <summary>True when the entry assembly is a Debug build (built without optimizations).</summary>
    public static bool IsDebug => Entry.Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;

    public static bool IsDebugOrQAMode => IsDebug || IsQAMode;

    /// <summary>True while the process runs the test framework.</summary>
    public static bool IsIntegrationTesting =>
        AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "xunit.core");

    /// <summary>Turned on by the appSettings entry QAMode = true.</summary>
    public static bool IsQAMode => ConfigurationManager.AppSettings["QAMode"].EqualsIgnoreCaseOrdinal("true");
}
