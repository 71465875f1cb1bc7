/*
 * Runs the repair tools in a fixed order through an injected runner, turns each raw result into a
 * step result with RepairReportParser, and collects them into a RepairReport. Only the outcome of
 * the inspection step decides whether the restore step runs. Tools run one after another, never in
 * parallel, and the same optional gate check guards both the full run and single-tool runs.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Repair;

/// <summary>
/// Orchestrates the full repair check: DismCheckHealth → (if anything looks broken
/// or unclear, DismRestoreHealth) → SfcScanNow → ChkdskScan. Each step is logged as
/// its own <see cref="RepairStepResult"/> so a receipt can show exactly what ran.
///
/// <para>An optional <see cref="FeatureGate"/> entitlement check starts each run —
/// the paid <c>RepairModule</c> feature. It is OPTIONAL: a single-arg
/// <c>new RepairService(runner)</c> runs with no gate.</para>
///
/// Not OS-specific in itself — all OS work is delegated to
/// <see cref="IRepairRunner"/>. Unit tests inject a mock runner.
/// </summary>
public sealed class RepairService
{
    /// <summary>
    /// Performs the actual tool runs; it is required, and the constructor rejects null.
    /// </summary>
    private readonly IRepairRunner _runner;
    /// <summary>
    /// Null means no entitlement check on either public method.
    /// </summary>
    private readonly FeatureGate? _gate;

    /// <param name="runner">Where steps actually get executed.</param>
    /// <param name="gate">Optional feature gate; when non-null the paid
    /// <c>RepairModule</c> feature is checked before each run.</param>
    public RepairService(IRepairRunner runner, FeatureGate? gate = null)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _gate = gate;
    }

    /// <summary>Runs the full remediation flow and returns a report of every step taken.</summary>
    public async Task<RepairReport> RunFullRepairAsync(CancellationToken ct = default)
    {
        // Paid Repair module — gated on the paid plan.
        _gate?.Require(Feature.RepairModule);

        // Taken after the gate check and before the first tool starts, so it marks the start of
        // the run, not its end.
        var ranAt = DateTimeOffset.UtcNow;
        var steps = new List<RepairStepResult>();

        // 1) Cheap health inspection first — if the component store is clean we
        //    skip the (slow) restore step entirely.
        var check = RepairReportParser.Parse(await _runner
            .RunAsync(RepairTool.DismCheckHealth, ct)
            .ConfigureAwait(false));
        steps.Add(check);

        // 2) Escalate to restore only when the inspection found (or could not
        //    interpret) something. Unknown stays cautious — better to attempt the
        //    repair than silently skip it when the tool's output was unclear.
        if (check.Status is RepairStepStatus.ProblemsFoundNotRepaired or RepairStepStatus.Unknown)
        {
            // NoProblems, Repaired and Failed from the inspection all skip this restore. The
            // report then holds three steps in those cases and four otherwise.
            var restore = await _runner
                .RunAsync(RepairTool.DismRestoreHealth, ct)
                .ConfigureAwait(false);
            steps.Add(RepairReportParser.Parse(restore));
        }

        // 3) Belt and braces: always run SFC and CHKDSK regardless of step 2's
        //    outcome (a clean DISM result does not guarantee SFC would find
        //    nothing, and step 3 must run even when step 2 was skipped).
        var sfc = await _runner.RunAsync(RepairTool.SfcScanNow, ct).ConfigureAwait(false);
        steps.Add(RepairReportParser.Parse(sfc));

        // No await here is wrapped in a catch, so an exception or cancellation from the runner
        // ends the run without returning a partial report.
        var chkdsk = await _runner.RunAsync(RepairTool.ChkdskScan, ct).ConfigureAwait(false);
        steps.Add(RepairReportParser.Parse(chkdsk));

        // Steps stay in execution order, which AllHealthy relies on to pair an inspection with the
        // restore that follows it.
        return new RepairReport(steps, ranAt);
    }

    /// <summary>Runs a single repair tool. Useful for targeted UI actions and pinned tests.</summary>
    public async Task<RepairStepResult> RunToolAsync(RepairTool tool, CancellationToken ct = default)
    {
        // Paid Repair module — gated on the paid plan.
        _gate?.Require(Feature.RepairModule);

        // No step ordering or restore escalation applies here; the single result is parsed exactly
        // as in a full run.
        var result = await _runner.RunAsync(tool, ct).ConfigureAwait(false);
        return RepairReportParser.Parse(result);
    }
}
