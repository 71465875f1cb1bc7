/*
 * Checks the installed applications for newer versions: the gate is asked first, then the
 * inventory is read and handed to the update source, whose answer is returned with the count of
 * installed apps and the time of the check.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Updates;

public sealed record InstalledApp(string Name, string Version, string Publisher);

public sealed record AppUpdate(InstalledApp App, string AvailableVersion);

public sealed record AppUpdateCheckResult(IReadOnlyList<AppUpdate> Updates, int InstalledCount, DateTimeOffset CheckedAt);

public sealed class UpdateCenterService
{
    private readonly IAppInventory _inventory;
    private readonly IUpdateSource _source;
    private readonly FeatureGate? _gate;

    public UpdateCenterService(IAppInventory inventory, IUpdateSource source, FeatureGate? gate = null)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _gate = gate;
    }

    public async Task<AppUpdateCheckResult> CheckForAppUpdatesAsync(CancellationToken ct = default)
    {
        _gate?.Require(Feature.AppUpdater);
        var installed = _inventory.GetInstalledApps();
        var updates = await _source.CheckAsync(installed, ct).ConfigureAwait(false);
        return new AppUpdateCheckResult(updates, installed.Count, DateTimeOffset.UtcNow);
    }
}

/// <summary>Matches a driver to a device by the hardware IDs both carry.</summary>
public static class HardwareIdMatcher
{
    /// <summary>True when an id stands on both lists, compared without regard to case or surrounding spaces.</summary>
    public static bool Matches(IReadOnlyList<string> driverIds, IReadOnlyList<string> deviceIds)
    {
        if (driverIds is null || deviceIds is null) return false;
        var device = new HashSet<string>(deviceIds.Where(id => id is not null).Select(id => id.Trim()), StringComparer.OrdinalIgnoreCase);
        return driverIds.Any(id => id is not null && id.Trim().Length > 0 && device.Contains(id.Trim()));
    }
}
