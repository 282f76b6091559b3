// Stands in for Windows Installer's msiexec.exe (put its folder on PATH while trying the uninstall path).
// For /x{GUID} it does what uninstalling the agent's MSI does to the registry: it removes the product's
// Uninstall entry and the agent's App Paths key (both views) from the registry, then exits 0; a product
// without an Uninstall entry exits 1605 as msiexec does. Every call is appended to msiexec.log beside this exe.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace QuabeNix.Stubs.Msiexec;

internal static class Program
{
    private const int ErrorUnknownProduct = 1605;

    private static readonly string[] UninstallPaths =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    private static readonly string[] AppPaths =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe",
        @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AllaLia.exe",
    };

    private static int Main(string[] args)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msiexec.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);

        // "/x{GUID}" or "/x {GUID}", with / or - and either case.
        var index = Array.FindIndex(args, arg => arg.Length >= 2 && "/-".Contains(arg[0]) && char.ToLowerInvariant(arg[1]) == 'x');
        if (index < 0)
            return 0;
        var product = args[index].Length > 2 ? args[index].Substring(2) : args.ElementAtOrDefault(index + 1);
        if (!Guid.TryParse(product, out var productCode))
            return ErrorUnknownProduct;

        var removed = false;
        foreach (var path in UninstallPaths)
        {
            using var uninstall = Registry.LocalMachine.OpenSubKey(path, true);
            var entry = uninstall?.GetSubKeyNames().FirstOrDefault(name => Guid.TryParse(name, out var code) && code == productCode);
            if (entry == null)
                continue;
            uninstall.DeleteSubKeyTree(entry);
            removed = true;
        }

        if (!removed)
            return ErrorUnknownProduct;

        foreach (var path in AppPaths)
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        return 0;
    }
}
