/*
 * Contracts for app and driver updates. They cover listing installed apps and local devices,
 * checking a source for app updates, searching a driver catalog, creating restore points, and
 * installing or rolling back a driver. DriverOutcomeStatus names how each driver attempt ended.
 */
namespace SelveFen.Core.Updates;

public enum DriverOutcomeStatus
{
    Installed,
    SkippedNoHardwareMatch,
    RefusedNotSignedOrWhql,
    AbortedRestorePointFailed,
    InstallFailed,
    RolledBackAfterError,
    RollbackFailed,
    NotAttempted,
}

public interface IUpdateSource
{
    Task<IReadOnlyList<AppUpdate>> CheckAsync(IReadOnlyList<InstalledApp> installed, CancellationToken ct = default);
}

public interface IRestorePointService
{
    /// <summary>
    /// The returned bool reports whether the restore point was created.
    /// </summary>
    Task<bool> CreateAsync(string description, CancellationToken ct = default);
}

public interface IAppInventory
{
    IReadOnlyList<InstalledApp> GetInstalledApps();
}

public interface ILocalDeviceProvider
{
    IReadOnlyList<LocalDevice> GetDevices();
}

public interface IDriverCatalog
{
    Task<IReadOnlyList<DriverUpdateCandidate>> SearchAsync(CancellationToken ct = default);
}

public interface IDriverInstaller
{
    Task<bool> InstallAsync(DriverUpdateCandidate candidate, CancellationToken ct = default);

    Task<bool> RollbackAsync(DriverUpdateCandidate candidate, CancellationToken ct = default);
}
