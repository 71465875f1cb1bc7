/*
 * Tests the driver safety sequence's outcomes through doubles of its catalog, device list, restore
 * point service and installer, the hardware-id matching it uses, and its Total-tier gate.
 */
using SelveFen.Core.Licensing;
using SelveFen.Core.Updates;

namespace SelveFen.Tests;

/// <summary>
/// Each test builds one FakeSystem and passes it as all four seams of DriverUpdateService, so every
/// call the service makes lands in the same recorded state.
/// </summary>
public sealed class DriverUpdateTests
{
    /// <summary>
    /// One double for all four seams. Devices are keyed by hardware id; an install applies the
    /// after-install state given for that candidate (a problem code, or null to make the device vanish).
    /// </summary>
    private sealed class FakeSystem : IDriverCatalog, ILocalDeviceProvider, IRestorePointService, IDriverInstaller
    {
        public List<DriverUpdateCandidate> Catalog { get; } = new();
        /// <summary>
        /// Values are problem codes, and a null value hides the device from GetDevices. Keys must
        /// be in trimmed upper-case form, because InstallAsync writes back under that form.
        /// </summary>
        public Dictionary<string, int?> Devices { get; } = new();
        public Dictionary<string, int?> AfterInstall { get; } = new();
        public HashSet<string> FailInstall { get; } = new();
        public HashSet<string> FailRollback { get; } = new();
        public HashSet<string> FailRestorePoint { get; } = new();
        public List<string> RestorePoints { get; } = new();
        public List<string> Installed { get; } = new();
        public bool Searched { get; private set; }

        public Task<IReadOnlyList<DriverUpdateCandidate>> SearchAsync(CancellationToken ct = default)
        {
            Searched = true;
            return Task.FromResult<IReadOnlyList<DriverUpdateCandidate>>(Catalog);
        }

        public IReadOnlyList<LocalDevice> GetDevices() => Devices
            .Where(d => d.Value is not null)
            .Select(d => new LocalDevice("Device " + d.Key, new[] { d.Key }, d.Value!.Value))
            .ToList();

        public Task<bool> CreateAsync(string description, CancellationToken ct = default)
        {
            RestorePoints.Add(description);
            // A restore point fails when its description ends with any entry of FailRestorePoint.
            // The test therefore relies on the service ending each description with the
            // candidate's update id. The description is recorded before the result is decided, so
            // failed attempts are counted too.
            return Task.FromResult(!FailRestorePoint.Any(description.EndsWith));
        }

        public Task<bool> InstallAsync(DriverUpdateCandidate candidate, CancellationToken ct = default)
        {
            Installed.Add(candidate.UpdateId);
            if (FailInstall.Contains(candidate.UpdateId)) return Task.FromResult(false);
            // HardwareIds[1] is the id given to Driver, trimmed and upper-cased to hit the same
            // Devices key, so " pci\VEN_4 " becomes "PCI\VEN_4". A candidate with no AfterInstall
            // entry leaves its device unchanged.
            if (AfterInstall.TryGetValue(candidate.UpdateId, out var after)) Devices[candidate.HardwareIds[1].Trim().ToUpperInvariant()] = after;
            return Task.FromResult(true);
        }

        public Task<bool> RollbackAsync(DriverUpdateCandidate candidate, CancellationToken ct = default) =>
            Task.FromResult(!FailRollback.Contains(candidate.UpdateId));
    }

    /// <summary>
    /// Every candidate also carries ACPI\OTHER, which no device has, so any match must come from
    /// the second id.
    /// </summary>
    private static DriverUpdateCandidate Driver(string id, string hardwareId, bool signed = true, bool whql = true) =>
        new(id, "Device", new[] { "ACPI\\OTHER", hardwareId }, "1.0", "2.0", signed, whql);

    [Fact]
    public async Task SafetySequence_RecordsEachOutcome_AndStopsAfterARestorePointFailure()
    {
        var sys = new FakeSystem();
        // VEN_2 to VEN_8 start with problem code 0. VEN_1 is left out, so "absent" and
        // "laterUnsigned" have no hardware.
        foreach (var n in new[] { 2, 3, 4, 5, 6, 7, 8 }) sys.Devices[$"PCI\\VEN_{n}"] = 0;
        sys.Catalog.AddRange(new[]
        {
            Driver("absent", "PCI\\VEN_1"),
            Driver("unsigned", "pci\\ven_2", signed: false),
            Driver("notWhql", "PCI\\VEN_2", whql: false),
            Driver("installFails", "PCI\\VEN_3"),
            Driver("healthy", " pci\\VEN_4 "),
            Driver("problem", "PCI\\VEN_5"),
            Driver("vanishes", "PCI\\VEN_6"),
            Driver("noRestorePoint", "PCI\\VEN_7"),
            Driver("later", "PCI\\VEN_8"),
            Driver("laterUnsigned", "PCI\\VEN_1", signed: false),
        });
        sys.FailInstall.Add("installFails");
        sys.AfterInstall["problem"] = 10;
        sys.AfterInstall["vanishes"] = null;
        sys.FailRollback.Add("vanishes");
        sys.FailRestorePoint.Add("noRestorePoint");

        var report = await new DriverUpdateService(sys, sys, sys, sys, new FeatureGate(LicenseTier.Total)).RunSafetySequenceAsync();

        // There is one outcome per candidate, in catalog order. Lacking either the signature or
        // WHQL refuses a candidate. A device that shows a problem code after install is rolled
        // back, and so is one that vanishes, here with a failing rollback. After the restore point
        // fails, even "laterUnsigned", which would otherwise be skipped, is reported as
        // NotAttempted.
        Assert.Equal(new[]
        {
            DriverOutcomeStatus.SkippedNoHardwareMatch, DriverOutcomeStatus.RefusedNotSignedOrWhql,
            DriverOutcomeStatus.RefusedNotSignedOrWhql, DriverOutcomeStatus.InstallFailed,
            DriverOutcomeStatus.Installed, DriverOutcomeStatus.RolledBackAfterError,
            DriverOutcomeStatus.RollbackFailed, DriverOutcomeStatus.AbortedRestorePointFailed,
            DriverOutcomeStatus.NotAttempted, DriverOutcomeStatus.NotAttempted,
        }, report.Outcomes.Select(o => o.Status));
        Assert.Equal(sys.Catalog, report.Outcomes.Select(o => o.Candidate));
        // Only candidates that passed matching and signing got a restore point: four that
        // succeeded plus the failed one for noRestorePoint.
        Assert.Equal(5, sys.RestorePoints.Count);
        // The installer is reached only after a restore point succeeded.
        Assert.Equal(new[] { "installFails", "healthy", "problem", "vanishes" }, sys.Installed);
        Assert.Contains("problem code 10", report.Outcomes[5].Detail);
    }

    [Fact]
    public async Task SafetySequence_BelowTotal_IsRefusedBeforeTheCatalogSearch()
    {
        var sys = new FakeSystem();
        // Pro is below the tier this feature needs, and the refusal must come before SearchAsync.
        await Assert.ThrowsAsync<FeatureNotLicensedException>(
            () => new DriverUpdateService(sys, sys, sys, sys, new FeatureGate(LicenseTier.Pro)).RunSafetySequenceAsync());
        Assert.False(sys.Searched);
    }

    /// <summary>
    /// Ids match when any one is shared, ignoring case and surrounding spaces, but otherwise
    /// exactly. A vendor-only id misses a longer vendor-and-device id, blank ids never match each
    /// other, and an empty driver list matches nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "PCI\\VEN_10DE&DEV_1F08" }, new[] { "  pci\\ven_10de&dev_1f08 " }, true)]
    [InlineData(new[] { "USB\\VID_1", "PCI\\VEN_2" }, new[] { "pci\\ven_2" }, true)]
    [InlineData(new[] { "PCI\\VEN_10DE" }, new[] { "PCI\\VEN_10DE&DEV_1F08" }, false)]
    [InlineData(new[] { "  " }, new[] { "" }, false)]
    [InlineData(new string[0], new[] { "PCI\\VEN_2" }, false)]
    public void HardwareIds_MatchIgnoringCaseAndSurroundingSpaces(string[] driverIds, string[] deviceIds, bool matches) =>
        Assert.Equal(matches, HardwareIdMatcher.Matches(driverIds, deviceIds));
}
