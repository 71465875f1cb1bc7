/*
 * Names the system repair tools and the outcomes of a repair step, and defines the contract for
 * running one tool asynchronously to a result.
 */
namespace SelveFen.Core.Repair;

public enum RepairTool { DismCheckHealth, DismRestoreHealth, SfcScanNow, ChkdskScan }

public enum RepairStepStatus { NoProblems, Repaired, ProblemsFoundNotRepaired, Failed, Unknown }

public interface IRepairRunner
{
    Task<RepairToolResult> RunAsync(RepairTool tool, CancellationToken ct = default);
}
