using System.Management;
using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Creates a System Restore point through WMI's SystemRestore.CreateRestorePoint, typed as a
/// device driver install at the beginning of a system change. True only when WMI returns 0; any
/// failure, including WMI being unreachable, is false, so the driver sequence stops.
/// </summary>
public sealed class SystemRestorePointService : IRestorePointService
{
    private const int DeviceDriverInstall = 10; // RestorePointType
    private const int BeginSystemChange = 100;  // EventType

    public Task<bool> CreateAsync(string description, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(description);
        return Task.Run(() => Create(description), ct);
    }

    private static bool Create(string description)
    {
        try
        {
            using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using var inParams = restore.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = DeviceDriverInstall;
            inParams["EventType"] = BeginSystemChange;
            using var outParams = restore.InvokeMethod("CreateRestorePoint", inParams, null);
            return outParams?["ReturnValue"] is uint code && code == 0;
        }
        catch
        {
            return false;
        }
    }
}
