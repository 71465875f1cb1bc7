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

/// <summary>What one tool run produced: its combined output and its exit code.</summary>
public sealed record RepairToolResult(RepairTool Tool, string Output, int ExitCode);

/// <summary>One parsed repair step: the verdict, its plain-language meaning and the raw output.</summary>
public sealed record RepairStepResult(RepairTool Tool, RepairStepStatus Status, string PlainLanguage, string? RawOutput);
