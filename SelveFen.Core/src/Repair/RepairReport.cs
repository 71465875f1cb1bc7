/*
 * Holds the ordered per-step results of one repair run and derives an overall health verdict from
 * them. AllHealthy walks the steps front to back and stops at the first unhealthy one. It calls
 * ResolvedByLaterRestore only for an inspection step that found problems. The verdict depends on
 * Steps alone, and the step order matters because only a restore placed after the inspection can
 * excuse it.
 */
namespace SelveFen.Core.Repair;

/// <summary>
/// The outcome of a full repair check: what was inspected (in order) and whether
/// anything was still unhealthy at the end.
///
/// <para><c>RanAt</c> is a UTC timestamp stamped by the caller — it is NOT part of
/// <see cref="AllHealthy"/> so the gate logic stays deterministic. It records when
/// the repair check ran.</para>
///
/// Portable. The record uses the compiler-generated <c>Equals</c>/<c>GetHashCode</c>,
/// which compare the <c>Steps</c> list by reference, not by its contents.
/// </summary>
public sealed record RepairReport(IReadOnlyList<RepairStepResult> Steps, DateTimeOffset RanAt)
{
    /// <summary>
    /// True when no step is left unhealthy, with one allowed exception: a
    /// <see cref="RepairStepStatus.ProblemsFoundNotRepaired"/> from a
    /// <see cref="RepairTool.DismCheckHealth"/> step is tolerated when a later
    /// <see cref="RepairTool.DismRestoreHealth"/> step in the same report
    /// resolved it (Repaired or NoProblems) — the repairable corruption the full
    /// service just fixed.
    /// </summary>
    public bool AllHealthy
    {
        get
        {
            // An empty Steps list falls through to true. For example, [CheckHealth
            // ProblemsFoundNotRepaired, RestoreHealth Repaired, Sfc NoProblems, Chkdsk NoProblems]
            // returns true. An Unknown inspection step returns false even when the restore after
            // it succeeded.
            for (var i = 0; i < Steps.Count; i++)
            {
                var step = Steps[i];
                switch (step.Status)
                {
                    case RepairStepStatus.NoProblems:
                    case RepairStepStatus.Repaired:
                        continue; // healthy outcome — fine on its own
                    case RepairStepStatus.ProblemsFoundNotRepaired:
                        // Tolerate only an inspection step that a later restore healed.
                        if (step.Tool == RepairTool.DismCheckHealth && ResolvedByLaterRestore(i))
                        {
                            continue;
                        }

                        return false;
                    default:
                        // Failed / Unknown — the system may still be unhealthy.
                        return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Scans only the steps after checkIndex, so a restore listed before the inspection never
    /// excuses it. The first later restore with Repaired or NoProblems wins, and a Failed restore
    /// is passed over while the search continues.
    /// </summary>
    private bool ResolvedByLaterRestore(int checkIndex)
    {
        for (var i = checkIndex + 1; i < Steps.Count; i++)
        {
            var later = Steps[i];
            if (later.Tool == RepairTool.DismRestoreHealth
                && (later.Status == RepairStepStatus.Repaired
                    || later.Status == RepairStepStatus.NoProblems))
            {
                return true;
            }
        }

        return false;
    }
}
