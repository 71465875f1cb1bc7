/*
 * Drives the repair screen: each handler checks that the shell's services are ready, disables all
 * five repair buttons, awaits the shell's repair service and turns each RepairStepResult into a
 * RepairStepRow in RepairStepsList. The full repair replaces the list with every step of its
 * report, while a single tool appends its one row to what is already shown. Unlicensed use goes to
 * the shell's lock message, any other exception becomes a status line, and the buttons are
 * re-enabled in finally whatever happens.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveFen.Core.Licensing;
using SelveFen.Core.Repair;

namespace SelveFen.App.Views;

/// <summary>
/// Repair — the explained Microsoft repair pipeline: DISM check, DISM repair, SFC, then CHKDSK.
/// Every result is rendered with its plain-language meaning; a failed step also shows the raw tool output.
/// </summary>
public partial class RepairView : UserControl
{
    /// <summary>
    /// Shell that supplies readiness, status text, the lock message and the repair service; set
    /// once in the constructor.
    /// </summary>
    private readonly IAppShell _shell;

    public RepairView(IAppShell shell)
    {
        _shell = shell;
        InitializeComponent();
    }

    /// <summary>
    /// Builds a fresh array on each read so all five buttons, including the one that started the
    /// run, are toggled together.
    /// </summary>
    private Button[] RepairButtons => new[] { RunFullRepairButton, RunDismCheckButton, RunDismRestoreButton, RunSfcButton, RunChkdskButton };

    private void SetRepairButtons(bool enabled)
    {
        foreach (var button in RepairButtons) button.IsEnabled = enabled;
    }

    private async void RunFullRepairClicked(object sender, RoutedEventArgs e)
    {
        // Checked before the buttons are disabled, so returning here leaves them enabled.
        if (!_shell.ServicesReady())
        {
            return;
        }

        SetRepairButtons(false);
        try
        {
            _shell.SetStatus("Running the full repair sequence — DISM, then SFC, then CHKDSK. This can take a while…");
            RepairReport report = await _shell.Composition.Repair.RunFullRepairAsync();
            // Cleared only after the await returns, so a failed or locked run keeps the previous
            // rows.
            RepairStepsList.Items.Clear();
            foreach (RepairStepResult step in report.Steps)
            {
                AddRepairStepRow(step);
            }

            // AllHealthy picks the wording; RanAt is shown as local hours and minutes, e.g. 14:05.
            _shell.SetStatus(report.AllHealthy
                ? $"Repair finished at {report.RanAt.ToLocalTime():HH:mm}: nothing is left broken that these tools can see."
                : $"Repair finished at {report.RanAt.ToLocalTime():HH:mm}: some problems remain — see the list above.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.SetStatus("Repair failed: " + ex.Message);
        }
        finally
        {
            SetRepairButtons(true);
        }
    }

    /// <summary>
    /// The returned task is discarded; RunRepairToolAsync catches its own exceptions and re-enables
    /// the buttons itself.
    /// </summary>
    private void RunDismCheckClicked(object sender, RoutedEventArgs e) => _ = RunRepairToolAsync(RepairTool.DismCheckHealth);

    private void RunDismRestoreClicked(object sender, RoutedEventArgs e) => _ = RunRepairToolAsync(RepairTool.DismRestoreHealth);

    private void RunSfcClicked(object sender, RoutedEventArgs e) => _ = RunRepairToolAsync(RepairTool.SfcScanNow);

    private void RunChkdskClicked(object sender, RoutedEventArgs e) => _ = RunRepairToolAsync(RepairTool.ChkdskScan);

    private async Task RunRepairToolAsync(RepairTool tool)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        SetRepairButtons(false);
        try
        {
            _shell.SetStatus("Running " + ToolDisplayName(tool) + "…");
            RepairStepResult step = await _shell.Composition.Repair.RunToolAsync(tool);
            // Appends without clearing, so repeated single-tool runs stack up below earlier
            // results.
            AddRepairStepRow(step);
            _shell.SetStatus(ToolDisplayName(tool) + ": " + step.PlainLanguage);
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.SetStatus(ToolDisplayName(tool) + " failed: " + ex.Message);
        }
        finally
        {
            SetRepairButtons(true);
        }
    }

    private void AddRepairStepRow(RepairStepResult step)
    {
        // The Result column shows the status enum's name, e.g. Failed.
        RepairStepsList.Items.Add(new RepairStepRow(ToolDisplayName(step.Tool), step.Status.ToString(), MeaningFor(step)));
    }

    // Plain-language meaning first; a failed step's raw tool output rides along as proof.
    private static string MeaningFor(RepairStepResult step)
    {
        // Only a Failed step with non-blank raw output gets it appended: PlainLanguage "A" and
        // RawOutput "B" give "A Raw output: B"; whitespace-only output or any other status shows
        // just the meaning.
        return step.Status == RepairStepStatus.Failed && !string.IsNullOrWhiteSpace(step.RawOutput)
            ? step.PlainLanguage + " Raw output: " + step.RawOutput
            : step.PlainLanguage;
    }

    private static string ToolDisplayName(RepairTool tool)
    {
        // A tool value without its own arm falls back to its enum name.
        return tool switch
        {
            RepairTool.DismCheckHealth => "DISM — component store check",
            RepairTool.DismRestoreHealth => "DISM — component store repair",
            RepairTool.SfcScanNow => "SFC — system file check",
            RepairTool.ChkdskScan => "CHKDSK — disk check",
            _ => tool.ToString(),
        };
    }

    /// <summary>One explained repair step: which tool ran, what it found, and what that means.</summary>
    public sealed record RepairStepRow(string Tool, string Result, string Meaning);
}
