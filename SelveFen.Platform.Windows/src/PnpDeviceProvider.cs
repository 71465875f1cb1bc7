using System.Management;
using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

/// <summary>
/// The devices present on this computer, read from WMI's Win32_PnPEntity: the name, the
/// hardware IDs and ConfigManagerErrorCode as the problem code (0 means working).
/// </summary>
public sealed class PnpDeviceProvider : ILocalDeviceProvider
{
    public IReadOnlyList<LocalDevice> GetDevices()
    {
        var devices = new List<LocalDevice>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, HardwareID, ConfigManagerErrorCode FROM Win32_PnPEntity");
        using var results = searcher.Get();
        foreach (var item in results)
        {
            using (item)
            {
                var ids = item["HardwareID"] as string[] ?? Array.Empty<string>();
                var problem = item["ConfigManagerErrorCode"] is uint code ? (int)code : 0;
                devices.Add(new LocalDevice(item["Name"] as string ?? string.Empty, ids, problem));
            }
        }
        return devices;
    }
}
