/*
 * Runs the Windows repair tools: DISM's component-store check and restore, the System File
 * Checker and CHKDSK's online scan of the system drive. Each tool's output and exit code go back
 * untouched for RepairReportParser to read; cancelling ends the running tool.
 */
using SelveFen.Core.Repair;

namespace SelveFen.Platform.Windows;

public sealed class WindowsRepairRunner : IRepairRunner
{
    public async Task<RepairToolResult> RunAsync(RepairTool tool, CancellationToken ct = default)
    {
        var (fileName, arguments) = tool switch
        {
            RepairTool.DismCheckHealth => ("dism.exe", "/Online /Cleanup-Image /CheckHealth"),
            RepairTool.DismRestoreHealth => ("dism.exe", "/Online /Cleanup-Image /RestoreHealth"),
            RepairTool.SfcScanNow => ("sfc.exe", "/scannow"),
            RepairTool.ChkdskScan => ("chkdsk.exe", SystemDrive() + " /scan /forceofflinefix"),
            _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, "Unknown repair tool."),
        };

        var run = await ProcessRunner.RunAsync(fileName, arguments, ct).ConfigureAwait(false);
        return new RepairToolResult(tool, run.Output, run.ExitCode);
    }

    private static string SystemDrive()
    {
        var drive = Environment.GetEnvironmentVariable("SystemDrive");
        return string.IsNullOrEmpty(drive) ? "C:" : drive!;
    }
}
