/*
 * Takes each driver update the catalog returns through a fixed chain of checks and records one
 * outcome per candidate, in catalog order, in the returned report. Each candidate goes through
 * hardware match, the signature and WHQL check, a restore point, install, a health re-check, and
 * rollback if the device is missing or unhealthy. A failed restore point is the only step that
 * stops the run: every later candidate is listed as not attempted. The optional gate is consulted
 * once, before the catalog is searched.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Updates;

/// <summary>
/// Coordinates the driver updater's safety sequence: scan -> restore point -> install (only if
/// signed + WHQL) -> verify the device comes back healthy -> automatic rollback if it does not.
///
/// The restore point is a hard prerequisite: if it cannot be created, the driver
/// update is aborted, not installed.
/// </summary>
public sealed class DriverUpdateService
{
    private readonly IDriverCatalog _catalog;
    private readonly ILocalDeviceProvider _devices;
    private readonly IRestorePointService _restorePoints;
    private readonly IDriverInstaller _installer;
    /// <summary>
    /// Optional; when null, no feature check runs.
    /// </summary>
    private readonly FeatureGate? _gate;

    public DriverUpdateService(
        IDriverCatalog catalog,
        ILocalDeviceProvider devices,
        IRestorePointService restorePoints,
        IDriverInstaller installer,
        FeatureGate? gate = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _gate = gate;
    }

    /// <summary>
    /// Runs the full safety sequence once. When a feature gate is supplied, the driver updater
    /// feature must be allowed by it; without a gate it runs as normal.
    /// </summary>
    public async Task<DriverUpdateRunReport> RunSafetySequenceAsync(CancellationToken ct = default)
    {
        // Called before any catalog search or device change, so whatever the gate does on refusal
        // happens before any work.
        _gate?.Require(Feature.DriverUpdater);
        // The time is taken at the start, so the report shows when the run began, not when it
        // ended.
        var ranAt = DateTimeOffset.UtcNow;
        var updates = await _catalog.SearchAsync(ct).ConfigureAwait(false);
        var outcomes = new List<DriverUpdateOutcome>(updates.Count);
        // Once set it stays set for the rest of the loop; nothing resets it.
        var aborted = false;

        foreach (var candidate in updates)
        {
            if (aborted)
            {
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.NotAttempted,
                    "Not attempted: an earlier driver update stopped the sequence."));
                continue;
            }

            // Match by hardware IDs, not by device name.
            var match = FindMatch(candidate, _devices.GetDevices());
            // The device list is read fresh for each candidate, so changes made by an earlier
            // install are seen.
            if (match is null)
            {
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.SkippedNoHardwareMatch,
                    "Skipped: no device on this computer matches this driver's hardware IDs."));
                continue;
            }

            // Signature gate. Unsigned or non-WHQL payloads are skipped, never installed.
            if (!candidate.IsSigned || !candidate.IsWhql)
            {
                // Hardware matching runs before this check, so an unsigned driver for absent
                // hardware is reported as skipped, not refused.
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.RefusedNotSignedOrWhql,
                    "Refused: this driver is not both signed and WHQL-certified."));
                continue;
            }

            // Restore point is mandatory. No restore point, no update.
            if (!await _restorePoints.CreateAsync("Before driver update " + candidate.UpdateId, ct).ConfigureAwait(false))
            {
                // A restore point is created for each candidate that passes both checks, so three
                // eligible drivers mean three restore points.
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.AbortedRestorePointFailed,
                    "Stopped: a restore point could not be created, so no drivers were changed."));
                // This makes every remaining candidate NotAttempted, including ones that would
                // have been skipped for hardware or signature.
                aborted = true;
                continue;
            }

            var installed = await _installer.InstallAsync(candidate, ct).ConfigureAwait(false);
            // A failed install does not stop the run and triggers no rollback, and the next
            // candidate still gets its own restore point.
            if (!installed)
            {
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.InstallFailed,
                    "The driver installer reported a failure; nothing was rolled back because the install did not complete."));
                continue;
            }

            // Verify the device landed in a usable state. Problem code 0 means "working".
            var after = FindMatch(candidate, _devices.GetDevices());
            // Only problem code 0 counts as healthy. The device checked is the first match in the
            // fresh list, which may differ from the pre-install match if several devices match.
            if (after is not null && after.ProblemCode == 0)
            {
                outcomes.Add(new DriverUpdateOutcome(candidate, DriverOutcomeStatus.Installed,
                    "Installed and the device reports healthy."));
                continue;
            }

            // Automatic rollback: the device is missing or reports a problem, so roll the driver back.
            var problem = after is null
                ? "the device was not found after the install"
                : $"the device reported problem code {after.ProblemCode} after the install";
            // Rollback is tried once and either result is recorded. The loop then moves on without
            // aborting later candidates.
            var rolledBack = await _installer.RollbackAsync(candidate, ct).ConfigureAwait(false);
            outcomes.Add(rolledBack
                ? new DriverUpdateOutcome(candidate, DriverOutcomeStatus.RolledBackAfterError, "Rolled back: " + problem + ".")
                : new DriverUpdateOutcome(candidate, DriverOutcomeStatus.RollbackFailed, "Rollback failed: " + problem + ", and the driver could not be rolled back automatically."));
        }

        return new DriverUpdateRunReport(outcomes, ranAt);
    }

    /// <summary>
    /// Returns the first device in list order whose IDs the matcher accepts, or null when none do
    /// or the list is empty.
    /// </summary>
    private static LocalDevice? FindMatch(DriverUpdateCandidate candidate, IReadOnlyList<LocalDevice> devices)
    {
        foreach (var device in devices)
        {
            if (HardwareIdMatcher.Matches(candidate.HardwareIds, device.HardwareIds))
            {
                return device;
            }
        }
        return null;
    }
}

/// <summary>A device present on this computer, carrying the hardware IDs Windows knows it by.</summary>
public sealed record LocalDevice(string Name, IReadOnlyList<string> HardwareIds, int ProblemCode);

/// <summary>One candidate driver update found by the driver catalog.</summary>
public sealed record DriverUpdateCandidate(
    string UpdateId,
    string DeviceName,
    IReadOnlyList<string> HardwareIds,
    string CurrentVersion,
    string NewVersion,
    bool IsSigned,
    bool IsWhql);

/// <summary>How one driver update turned out, including the remediation that ran.</summary>
public sealed record DriverUpdateOutcome(DriverUpdateCandidate Candidate, DriverOutcomeStatus Status, string Detail);

/// <summary>The full audit trail of one safety-sequence run.</summary>
public sealed record DriverUpdateRunReport(IReadOnlyList<DriverUpdateOutcome> Outcomes, DateTimeOffset RanAt);
