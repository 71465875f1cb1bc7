using Microsoft.Win32;
using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Installed applications from the Uninstall keys of HKLM (64- and 32-bit registry views) and
/// HKCU. An entry needs a DisplayName; system components and update entries are left out.
/// </summary>
public sealed class RegistryAppInventory : IAppInventory
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<InstalledApp> GetInstalledApps()
    {
        var apps = new List<InstalledApp>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Read(RegistryHive.LocalMachine, RegistryView.Registry64);
        Read(RegistryHive.LocalMachine, RegistryView.Registry32);
        Read(RegistryHive.CurrentUser, RegistryView.Default);
        return apps;

        void Read(RegistryHive hive, RegistryView view)
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) return;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName)) continue;
                if (entry.GetValue("SystemComponent") is int systemComponent && systemComponent == 1) continue;
                if (entry.GetValue("ParentKeyName") is not null) continue;
                var releaseType = entry.GetValue("ReleaseType") as string;
                if (releaseType is "Update" or "Hotfix" or "Security Update" or "Update Rollup") continue;

                var version = entry.GetValue("DisplayVersion") as string ?? string.Empty;
                if (!seen.Add(displayName + "\u0000" + version)) continue;
                apps.Add(new InstalledApp(displayName.Trim(), version, entry.GetValue("Publisher") as string ?? string.Empty));
            }
        }
    }
}
