/*
 * Builds the inventory record from WMI, the registry, the process list and the system drive. As a
 * side effect it updates the boot counter in the journal it is given. Get changes that journal
 * object but does not save it.
 */
using Veldenex.Agent;

namespace Veldenex.DeviceAgent;

using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
/// <summary>
/// Collects the inventory sent with every poll. A changed last boot time counts as one more boot,
/// which is how a requested reboot is seen to have happened.
/// </summary>
internal static class WindowsInventory
{
    public static Inventory Get(Journal journal, bool serviceManaged)
    {
        var system = Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        var boot = Query("SELECT LastBootUpTime FROM Win32_OperatingSystem")["LastBootUpTime"]?.ToString() ?? "";
        // The boot time string serves as the boot's identity, so any difference from the stored
        // one counts as exactly one new boot.
        if (boot != journal.BootIdentity)
        {
            journal.BootCount++;
            journal.BootIdentity = boot;
        }
        using var restart = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        var diagnostics = new WindowsDiagnostics(
            Processes("CyvoNo.Player.Windows"),
            Processes("RustDesk") > 0,
            restart is not null,
            File.Exists(Path.Combine(Paths.Data, "agent-update-trust.json")));
        return new Inventory(
            "windows",
            system["Manufacturer"]?.ToString() ?? "",
            system["Model"]?.ToString() ?? "",
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            "0.2.0-windows",
            serviceManaged,
            Environment.TickCount64 / 1000,
            journal.BootCount,
            new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!).AvailableFreeSpace,
            diagnostics);
    }

    private static ManagementBaseObject Query(string query)
    {
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        // Only the first result is returned, and a query with no results throws
        // ManagementException.
        foreach (var item in results) return item;
        throw new ManagementException("No instance");
    }

    private static int Processes(string name)
    {
        var processes = Process.GetProcessesByName(name);
        // The Process objects are only counted, so each is disposed at once.
        foreach (var process in processes) process.Dispose();
        return processes.Length;
    }
}
