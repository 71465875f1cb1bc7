/*
 * Tests the ransomware guard's three signals: file-count collapse, extension surge (Pro only) and
 * a tampered canary, plus the Free gate's refusal to plant canaries.
 */
using SelveFen.Core.Licensing;
using SelveFen.Core.Ransom;

namespace SelveFen.Tests;

public sealed class RansomwareGuardTests : IDisposable
{
    /// <summary>
    /// Collapse needs at least 10 baseline files, and five renames reach the surge threshold.
    /// </summary>
    private static readonly RansomwareGuardOptions Small =
        new() { DropPercent = 50, MinFilesForCollapse = 10, ExtensionSurgeThreshold = 5 };

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-ransom-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Five files go in the root and five in sub, so deleting six reaches into the subfolder and
    /// still counts.
    /// </summary>
    public RansomwareGuardTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        for (var i = 0; i < 10; i++)
            File.WriteAllText(Path.Combine(_dir, i < 5 ? "" : "sub", $"doc{i}.docx"), "text " + i);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Doc(int i) => Path.Combine(_dir, i < 5 ? "" : "sub", $"doc{i}.docx");

    /// <summary>
    /// With no tier, no gate is passed at all. The baseline is captured, and a first poll of the
    /// unchanged folder must raise nothing.
    /// </summary>
    private RansomwareGuard Baselined(LicenseTier? tier = null)
    {
        var guard = new RansomwareGuard(new[] { _dir }, Small, tier is null ? null : new FeatureGate(tier.Value));
        guard.CaptureBaseline();
        Assert.Empty(guard.PollOnce());
        return guard;
    }

    [Theory]
    [InlineData(5, false)]   // 5 of 10 left: not below half
    [InlineData(6, true)]
    public void Collapse_FiresOnThePollAfterFilesVanish(int deleted, bool alerts)
    {
        var guard = Baselined(LicenseTier.Free);
        var raised = new List<RansomwareAlert>();
        guard.AlertRaised += (_, a) => raised.Add(a);
        // Six deletions leave 4 of 10 files, under the 50 percent mark, and raise a collapse
        // alert. The same alerts must also arrive through AlertRaised.
        for (var i = 0; i < deleted; i++) File.Delete(Doc(i));

        var found = guard.PollOnce();

        Assert.Equal(alerts ? new[] { RansomwareAlertKind.FileCountCollapse } : Array.Empty<RansomwareAlertKind>(), found.Select(a => a.Kind));
        Assert.Equal(found, raised);
        Assert.Empty(guard.PollOnce()); // the baseline rolled forward
    }

    [Fact]
    public void Collapse_BelowMinimumFiles_DoesNotFire()
    {
        // Deleting one file before the baseline leaves 9, fewer than MinFilesForCollapse, so
        // losing eight more raises nothing.
        File.Delete(Doc(0));
        var guard = Baselined();
        for (var i = 1; i < 10; i++) File.Delete(Doc(i));

        Assert.Empty(guard.PollOnce());
    }

    [Theory]
    [InlineData(LicenseTier.Pro, true)]
    [InlineData(LicenseTier.Free, false)]
    public void Surge_FiresOnManyRenames_OnlyWithFullGuard(LicenseTier tier, bool alerts)
    {
        var guard = Baselined(tier);
        // Renames keep the file count, so only the surge signal can fire, and the Free gate
        // suppresses it.
        for (var i = 0; i < 5; i++) File.Move(Doc(i), Doc(i) + ".locked");

        var found = guard.PollOnce();

        Assert.Equal(alerts ? new[] { RansomwareAlertKind.ExtensionSurge } : Array.Empty<RansomwareAlertKind>(), found.Select(a => a.Kind));
    }

    [Fact]
    public void Surge_BelowThreshold_DoesNotFire()
    {
        var guard = Baselined();
        // Four renames are one below the threshold of five.
        for (var i = 0; i < 4; i++) File.Move(Doc(i), Doc(i) + ".locked");

        Assert.Empty(guard.PollOnce());
    }

    [Fact]
    public void Canary_ChangedContent_AlertsOnce()
    {
        var guard = new RansomwareGuard(new[] { _dir }, Small, new FeatureGate(LicenseTier.Pro));
        // Canaries are planted before the baseline, and with one watched folder exactly one canary
        // appears at its root. After one tampering alert, later polls raise nothing more.
        guard.PlantCanaries();
        guard.CaptureBaseline();
        Assert.Empty(guard.PollOnce());
        var canary = Assert.Single(Directory.GetFiles(_dir, "SelveFen-Canary-*.docx"));

        File.WriteAllText(canary, "encrypted!");
        var alert = Assert.Single(guard.PollOnce());
        Assert.Equal(RansomwareAlertKind.CanaryTampered, alert.Kind);
        Assert.Contains("changed", alert.Message);
        Assert.Empty(guard.PollOnce());
    }

    [Fact]
    public void Canary_HeldOpenExclusively_IsReportedInsteadOfEndingThePoll()
    {
        var guard = new RansomwareGuard(new[] { _dir }, Small, new FeatureGate(LicenseTier.Pro));
        guard.PlantCanaries();
        guard.CaptureBaseline();
        var canary = Assert.Single(Directory.GetFiles(_dir, "SelveFen-Canary-*.docx"));

        // The exclusive handle makes the canary unreadable, and the poll must report that as its
        // single alert instead of throwing.
        using (File.Open(canary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Contains("could not be read", Assert.Single(guard.PollOnce()).Message);
    }

    [Fact]
    public void Canary_MissingIsReported_AndFreeGateRefusesPlanting()
    {
        // No gate is passed here, and planting still works.
        var guard = new RansomwareGuard(new[] { _dir }, Small);
        guard.PlantCanaries();
        guard.CaptureBaseline();
        File.Delete(Assert.Single(Directory.GetFiles(_dir, "SelveFen-Canary-*.docx")));
        Assert.Contains("missing", Assert.Single(guard.PollOnce()).Message);

        var free = new RansomwareGuard(new[] { _dir }, Small, new FeatureGate(LicenseTier.Free));
        // The Free gate refuses before writing anything. The earlier canary was deleted, so an
        // empty listing proves no new one appeared.
        Assert.Throws<FeatureNotLicensedException>(free.PlantCanaries);
        Assert.Empty(Directory.GetFiles(_dir, "SelveFen-Canary-*.docx"));
    }
}
