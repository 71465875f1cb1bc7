/*
 * Runs the Windows program adapters through their stand-ins in stubs/bin, put first on PATH, with
 * the stand-ins' state in a fresh temp folder: the repair run, the app update check, the VPN kill
 * switch and DNS pinning, and the Defender status read, each through the service that uses it and
 * checked in the stand-in's state.
 */
using SelveFen.Core.Licensing;
using SelveFen.Core.Repair;
using SelveFen.Core.Security;
using SelveFen.Core.Updates;
using SelveFen.Core.Vpn;
using SelveFen.Platform.Windows;

namespace SelveFen.Tests;

[Collection("ProcessEnvironment")]
public sealed class ProgramAdapterTests : IDisposable
{
    private readonly string _state = Path.Combine(Path.GetTempPath(), "selvefen-stubs-" + Guid.NewGuid().ToString("N"));
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _stateVariable = Environment.GetEnvironmentVariable("SELVEFEN_STUBS_STATE");

    public ProgramAdapterTests()
    {
        Directory.CreateDirectory(_state);
        Environment.SetEnvironmentVariable("PATH", StubsBin() + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("SELVEFEN_STUBS_STATE", _state);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("SELVEFEN_STUBS_STATE", _stateVariable);
        Directory.Delete(_state, recursive: true);
    }

    [Fact]
    public async Task FullRepair_RestoresRepairableStore_ThenSfcRepairsFiles()
    {
        SetState("store", "repairable");
        SetState("sysfiles", "corrupt");

        var report = await new RepairService(new WindowsRepairRunner(), new FeatureGate(LicenseTier.Pro)).RunFullRepairAsync();

        Assert.Equal(
            new[] { RepairTool.DismCheckHealth, RepairTool.DismRestoreHealth, RepairTool.SfcScanNow, RepairTool.ChkdskScan },
            report.Steps.Select(s => s.Tool));
        Assert.Equal(
            new[] { RepairStepStatus.ProblemsFoundNotRepaired, RepairStepStatus.Repaired, RepairStepStatus.Repaired, RepairStepStatus.NoProblems },
            report.Steps.Select(s => s.Status));
        Assert.True(report.AllHealthy);
        Assert.Equal("healthy", State("store"));
        Assert.Equal("ok", State("sysfiles"));
    }

    [Fact]
    public async Task FullRepair_UnrepairableStore_FailsRestoreAndStaysUnhealthy()
    {
        SetState("store", "unrepairable");
        SetState("sysfiles", "corrupt");

        var report = await new RepairService(new WindowsRepairRunner(), new FeatureGate(LicenseTier.Pro)).RunFullRepairAsync();

        // With the store unrepairable, RestoreHealth fails and sfc finds corruption it cannot fix,
        // so the run is unhealthy and the store state is left as it was.
        Assert.Equal(
            new[] { RepairStepStatus.ProblemsFoundNotRepaired, RepairStepStatus.Failed, RepairStepStatus.ProblemsFoundNotRepaired, RepairStepStatus.NoProblems },
            report.Steps.Select(s => s.Status));
        Assert.Contains("could not be found", report.Steps[1].PlainLanguage);
        Assert.False(report.AllHealthy);
        Assert.Equal("unrepairable", State("store"));
    }

    [Fact]
    public async Task UpdateCheck_MatchesWingetRowsToInstalledAppsByName()
    {
        // Rows are pipe-separated. The first row's name differs from the installed app only in
        // case, and the second row names an app that is not in the inventory, so only the first
        // row yields an update. InstalledCount counts every inventory app, matched or not.
        SetState("upgrades",
            "Mozilla Firefox (x64 en-US)|Mozilla.Firefox|120.0|121.0.1|winget\n" +
            "7-Zip|7zip.7zip|22.01|23.01|winget\n");
        var firefox = new InstalledApp("mozilla firefox (X64 EN-US)", "120.0", "Mozilla");
        var apps = new[] { firefox, new InstalledApp("Notepad++", "8.6", "Notepad++ Team") };

        var result = await new UpdateCenterService(new Inventory(apps), new WingetUpdateSource(), new FeatureGate(LicenseTier.Pro))
            .CheckForAppUpdatesAsync();

        Assert.Equal(new[] { new AppUpdate(firefox, "121.0.1") }, result.Updates);
        Assert.Equal(2, result.InstalledCount);
    }

    [Fact]
    public async Task UpdateCheck_NothingPending_IsNoUpdatesDespiteWingetsExitCode()
    {
        // No upgrades state is written, so nothing is pending, and the source must return an empty
        // list rather than fail.
        var updates = await new WingetUpdateSource().CheckAsync(new[] { new InstalledApp("7-Zip", "22.01", "Igor Pavlov") });

        Assert.Empty(updates);
    }

    [Fact]
    public async Task KillSwitch_OnAddsBothRules_OffRemovesThem_AndOffAgainIsNoError()
    {
        var vpn = Vpn();

        await vpn.EnableKillSwitchAsync();
        // Enabling writes a block-everything outbound rule plus one allow rule. The second disable
        // finds no rules and must still complete without throwing.
        Assert.Equal(
            new[] { "SelveFen VPN Kill Switch|out|block|any|any|", "SelveFen VPN Allow WireGuard|out|allow|udp||51820" },
            File.ReadAllLines(Path.Combine(_state, "firewall")));

        await vpn.DisableKillSwitchAsync();
        Assert.Empty(File.ReadAllLines(Path.Combine(_state, "firewall")));
        await vpn.DisableKillSwitchAsync();
    }

    [Fact]
    public async Task Dns_PinSetsBothServersInOrder_ResetReturnsToDhcp()
    {
        var vpn = Vpn();

        await vpn.PinDnsAsync();
        var adapterFile = Assert.Single(Directory.GetFiles(Path.Combine(_state, "dns")));
        Assert.Equal(new[] { "1.1.1.1", "9.9.9.9" }, File.ReadAllLines(adapterFile));

        await vpn.ResetDnsAsync();
        Assert.Equal(new[] { "dhcp" }, File.ReadAllLines(adapterFile));
    }

    [Theory]
    [InlineData("enable")]
    [InlineData("disable")]
    [InlineData("pin")]
    public async Task NetshRefusal_ThrowsWithNetshsWords(string action)
    {
        var vpn = Vpn();
        // The kill switch is enabled while still elevated, so the "disable" case has rules to
        // remove, and only then is elevation turned off. Each action must throw with the tool's
        // message unchanged.
        await vpn.EnableKillSwitchAsync();
        SetState("elevated", "no");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => action switch
        {
            "enable" => vpn.EnableKillSwitchAsync(),
            "disable" => vpn.DisableKillSwitchAsync(),
            _ => vpn.PinDnsAsync(),
        });

        Assert.Equal("The requested operation requires elevation (Run as administrator).", error.Message);
    }

    [Fact]
    public void Defender_StatusReadsIntoSummaryLines()
    {
        SetState("defender",
            "RealTimeProtectionEnabled=false\nAntivirusSignatureVersion=1.405.77.0\nAntivirusSignatureLastUpdated=2025-03-01T08:15:00.0000000+00:00\n");

        var lines = DefenderStatusSummary.Lines(new WindowsDefenderStatusProvider().GetStatus());

        var updated = new DateTimeOffset(2025, 3, 1, 8, 15, 0, TimeSpan.Zero).ToLocalTime();
        Assert.Equal(
            new[]
            {
                "Defender service: running.",
                "Antivirus: on.",
                "Real-time protection: off — files are not checked as they are opened.",
                "Virus definitions: version 1.405.77.0.",
                $"Definitions last updated: {updated:yyyy-MM-dd HH:mm}.",
            },
            lines);
    }

    [Fact]
    public void Defender_FailingCommand_ThrowsWithItsOutput()
    {
        SetState("defender", "available=no\n");

        // The command's failure becomes an exception whose message includes the tool's output.
        var error = Assert.Throws<InvalidOperationException>(() => new WindowsDefenderStatusProvider().GetStatus());

        Assert.Contains("A general error occurred that is not covered by a more specific error code.", error.Message);
    }

    /// <summary>
    /// Uses a Total gate and a detector that reports no WireGuard client, so the kill switch and
    /// DNS actions here run without the client.
    /// </summary>
    private VpnWizardService Vpn() => new(
        new WindowsFirewallRuleApplier(), new WindowsDnsSettingsApplier(), new NoWireGuardClient(), new FeatureGate(LicenseTier.Total));

    private void SetState(string name, string content) => File.WriteAllText(Path.Combine(_state, name), content);

    private string State(string name) => File.ReadAllText(Path.Combine(_state, name)).Trim();

    private static string StubsBin()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SelveFen.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "bin");
    }

    private sealed class Inventory(IReadOnlyList<InstalledApp> apps) : IAppInventory
    {
        public IReadOnlyList<InstalledApp> GetInstalledApps() => apps;
    }

    private sealed class NoWireGuardClient : IWireGuardClientDetector
    {
        public WireGuardClientPresence Detect() => new(false, null);
    }
}
