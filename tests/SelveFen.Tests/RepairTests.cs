/*
 * Tests the repair run's escalation to RestoreHealth, the report's verdict, and the parser rules
 * the verdict rests on (the DISM error banner, phrase order).
 */
using SelveFen.Core.Licensing;
using SelveFen.Core.Repair;

namespace SelveFen.Tests;

public sealed class RepairTests
{
    private const string Clean = "No component store corruption detected.";
    private const string Repairable = "The component store is repairable.";
    private const string Restored = "The restore operation completed successfully.";
    private const string Banner = "Error: 0x800f081f\r\n\r\nThe source could not be used.";

    /// <summary>
    /// Returns a fixed result per tool. sfc and chkdsk are always clean, so only the DISM steps
    /// decide a run, and Ran records every call in order.
    /// </summary>
    private sealed class ScriptedRunner : IRepairRunner
    {
        private readonly Dictionary<RepairTool, RepairToolResult> _results;

        public ScriptedRunner(string check, int checkExit, string restore, int restoreExit) => _results = new()
        {
            [RepairTool.DismCheckHealth] = new(RepairTool.DismCheckHealth, check, checkExit),
            [RepairTool.DismRestoreHealth] = new(RepairTool.DismRestoreHealth, restore, restoreExit),
            [RepairTool.SfcScanNow] = new(RepairTool.SfcScanNow, "Windows Resource Protection did not find any integrity violations.", 0),
            [RepairTool.ChkdskScan] = new(RepairTool.ChkdskScan, "Windows has scanned the file system and found no problems.", 0),
        };

        public List<RepairTool> Ran { get; } = new();

        public Task<RepairToolResult> RunAsync(RepairTool tool, CancellationToken ct = default)
        {
            Ran.Add(tool);
            return Task.FromResult(_results[tool]);
        }
    }

    /// <summary>
    /// A clean check skips RestoreHealth, while a repairable or unreadable check escalates to it.
    /// An unreadable check leaves the run unhealthy even after a successful restore. A check that
    /// fails with the banner and exit 87 does not escalate at all.
    /// </summary>
    [Theory]
    [InlineData(Clean, 0, Restored, 0, false, true)]
    [InlineData(Repairable, 0, Restored, 0, true, true)]
    [InlineData(Repairable, 0, Banner, 5, true, false)]
    [InlineData("unreadable output", 0, Restored, 0, true, false)]
    [InlineData(Banner, 87, Restored, 0, false, false)]
    public async Task FullRepair_EscalatesAndJudges(string check, int checkExit, string restore, int restoreExit, bool escalates, bool healthy)
    {
        var runner = new ScriptedRunner(check, checkExit, restore, restoreExit);

        var report = await new RepairService(runner, new FeatureGate(LicenseTier.Pro)).RunFullRepairAsync();

        var expected = escalates
            ? new[] { RepairTool.DismCheckHealth, RepairTool.DismRestoreHealth, RepairTool.SfcScanNow, RepairTool.ChkdskScan }
            : new[] { RepairTool.DismCheckHealth, RepairTool.SfcScanNow, RepairTool.ChkdskScan };
        Assert.Equal(expected, runner.Ran);
        Assert.Equal(expected, report.Steps.Select(s => s.Tool));
        Assert.Equal(healthy, report.AllHealthy);
    }

    [Fact]
    public async Task FullRepair_BelowPro_IsRefusedBeforeAnyTool()
    {
        var runner = new ScriptedRunner(Clean, 0, Restored, 0);
        // A default gate is below Pro, and the refusal must come before the runner is ever called.
        await Assert.ThrowsAsync<FeatureNotLicensedException>(() => new RepairService(runner, new FeatureGate()).RunFullRepairAsync());
        Assert.Empty(runner.Ran);
    }

    /// <summary>
    /// Builds a step with empty plain text and no raw output.
    /// </summary>
    private static RepairStepResult Step(RepairTool tool, RepairStepStatus status) => new(tool, status, "", null);

    [Theory]
    [InlineData(RepairStepStatus.Repaired, true)]
    [InlineData(RepairStepStatus.NoProblems, true)]
    [InlineData(RepairStepStatus.Failed, false)]
    public void AllHealthy_ExcusesCheckOnlyByALaterSuccessfulRestore(RepairStepStatus restore, bool healthy)
    {
        var check = Step(RepairTool.DismCheckHealth, RepairStepStatus.ProblemsFoundNotRepaired);
        var restoreStep = Step(RepairTool.DismRestoreHealth, restore);

        // A check that found problems is excused only by a RestoreHealth step after it that
        // repaired or found nothing. The reversed order and an sfc problem are not excused.
        Assert.Equal(healthy, new RepairReport(new[] { check, restoreStep }, DateTimeOffset.UtcNow).AllHealthy);
        Assert.False(new RepairReport(new[] { restoreStep, check }, DateTimeOffset.UtcNow).AllHealthy);
        Assert.False(new RepairReport(new[] { Step(RepairTool.SfcScanNow, RepairStepStatus.ProblemsFoundNotRepaired), restoreStep }, DateTimeOffset.UtcNow).AllHealthy);
    }

    /// <summary>
    /// The banner counts as failure with exit 87, 50 or 5 but leaves the result Unknown with exit
    /// 0, and an indented "Error:" line after other text still counts. The banner overrides an
    /// earlier "repairable" phrase, and "not repairable" is not read as repairable. A phrase split
    /// by a line break and indentation is still matched.
    /// </summary>
    [Theory]
    [InlineData(RepairTool.DismCheckHealth, Banner, 87, RepairStepStatus.Failed)]
    [InlineData(RepairTool.DismCheckHealth, Banner, 0, RepairStepStatus.Unknown)]
    [InlineData(RepairTool.DismCheckHealth, "Deployment Image Servicing\n   Error: 0x800f081f", 50, RepairStepStatus.Failed)]
    [InlineData(RepairTool.DismCheckHealth, "The component store is not repairable.", 0, RepairStepStatus.ProblemsFoundNotRepaired)]
    [InlineData(RepairTool.DismRestoreHealth, "The component store corruption was found repairable.\r\nError: 0x800f081f", 5, RepairStepStatus.Failed)]
    [InlineData(RepairTool.DismRestoreHealth, "The source files could not\r\n   be found.", 5, RepairStepStatus.Failed)]
    [InlineData(RepairTool.SfcScanNow, "Windows Resource Protection found corrupt files but was unable to fix some of them.", 0, RepairStepStatus.ProblemsFoundNotRepaired)]
    [InlineData(RepairTool.SfcScanNow, "Windows Resource Protection found corrupt files and successfully repaired them.", 0, RepairStepStatus.Repaired)]
    [InlineData(RepairTool.ChkdskScan, "Windows has found problems and fixed them.", 0, RepairStepStatus.Repaired)]
    [InlineData(RepairTool.ChkdskScan, "Windows found problems with the file system.", 0, RepairStepStatus.ProblemsFoundNotRepaired)]
    [InlineData(RepairTool.ChkdskScan, "", 0, RepairStepStatus.Unknown)]
    public void Parser_MapsToolOutput(RepairTool tool, string output, int exitCode, RepairStepStatus expected)
    {
        var step = RepairReportParser.Parse(new RepairToolResult(tool, output, exitCode));

        Assert.Equal(expected, step.Status);
        // Every step gets non-empty plain text, even when Unknown, and keeps the raw output
        // unchanged.
        Assert.False(string.IsNullOrEmpty(step.PlainLanguage));
        Assert.Equal(output, step.RawOutput);
    }

    /// <summary>
    /// Without an exit code, the banner alone is not treated as failure.
    /// </summary>
    [Fact]
    public void Parser_WithoutExitCode_IgnoresTheDismBanner() =>
        Assert.Equal(RepairStepStatus.Unknown, RepairReportParser.Parse(RepairTool.DismRestoreHealth, Banner).Status);
}
