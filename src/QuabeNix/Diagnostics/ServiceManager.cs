using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace QuabeNix.Diagnostics;

/// <summary>Windows services through System.ServiceProcess and the service control manager (advapi32).</summary>
public static class ServiceManager
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ScManagerCreateService = 0x0002;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint Delete = 0x00010000;
    private const uint ServiceWin32OwnProcess = 0x00000010;
    private const uint ServiceAutoStart = 2;
    private const uint ServiceErrorNormal = 1;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceConfigDescription = 1;

    /// <summary>Creates an auto-start service that runs commandLine as LocalSystem.</summary>
    public static void Install(string name, string displayName, string commandLine, string description, string machineName)
    {
        var manager = OpenManager(machineName, ScManagerCreateService);
        try
        {
            var service = CreateService(manager, name, displayName, ServiceChangeConfig, ServiceWin32OwnProcess, ServiceAutoStart,
                ServiceErrorNormal, commandLine, null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                var text = new ServiceDescription { Description = description };
                if (description.IsNotEmpty() && !ChangeServiceConfig2(service, ServiceConfigDescription, ref text))
                    throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>False when the service does not exist, or when no service control manager answers.</summary>
    public static bool IsInstalled(string name, string machineName = null)
    {
        try
        {
            using var service = new ServiceController(name, machineName ?? ".");
            _ = service.Status;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotImplementedException)
        {
            // Windows answers InvalidOperationException for a missing service or an unreachable manager;
            // a runtime without a service control manager (Mono) answers NotImplementedException.
            return false;
        }
    }

    public static void SetServiceAutoStart(string name, string machineName = null) =>
        UseService(name, machineName, ServiceChangeConfig, service => ChangeServiceConfig(service, ServiceNoChange,
            ServiceAutoStart, ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null));

    /// <summary>Starts the service unless it runs already, and waits until it runs (System.ServiceProcess.TimeoutException).</summary>
    public static void Start(string name, TimeSpan timeout, string[] args, string machineName)
    {
        using var service = new ServiceController(name, machineName ?? ".");
        if (service.Status == ServiceControllerStatus.Stopped)
            service.Start(args ?? new string[0]);
        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    public static bool TryStart(string name, TimeSpan timeout)
    {
        try
        {
            Start(name, timeout, null, null);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool TryStop(string name, TimeSpan timeout)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Deletes the service (Windows removes it once it has stopped); nothing to do when it is not installed.</summary>
    public static void Uninstall(string name, string machineName)
    {
        if (IsInstalled(name, machineName))
            UseService(name, machineName, Delete, DeleteService);
    }

    private static IntPtr OpenManager(string machineName, uint access)
    {
        var manager = OpenSCManager(machineName, null, access);
        if (manager == IntPtr.Zero)
            throw new Win32Exception();
        return manager;
    }

    private static void UseService(string name, string machineName, uint access, Func<IntPtr, bool> action)
    {
        var manager = OpenManager(machineName, ScManagerConnect);
        try
        {
            var service = OpenService(manager, name, access);
            if (service == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                if (!action(service))
                    throw new Win32Exception();
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceDescription
    {
        public string Description;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr manager, string serviceName, string displayName, uint access, uint serviceType,
        uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
        string serviceStartName, string password);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
        string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password,
        string displayName);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceDescription info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
