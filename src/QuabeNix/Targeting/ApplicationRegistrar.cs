using System;
using System.Linq;

namespace QuabeNix.Targeting;

public static class ApplicationRegistrar
{
    /// <summary>
    /// Makes T's assembly the entry assembly, creates its InventoryProgramInfo subclass (which becomes
    /// InventoryProgramInfo.Root), then lets T register the assembly's services.
    /// </summary>
    public static IProgramInfo RegisterEntryAssembly<T>() where T : IAssemblyRegistrar, new()
    {
        var assembly = typeof(T).Assembly;
        AppInfo.Entry = new ApplicationEntryInfo(assembly);
        var infoType = assembly.GetTypes().Single(type => typeof(InventoryProgramInfo).IsAssignableFrom(type) && !type.IsAbstract);
        var info = (InventoryProgramInfo)Activator.CreateInstance(infoType, true);
        new T().Register(info.Container);
        return info;
    }
}
