/*
 * Runs a screen that scans a folder, lists the findings, moves the selected ones into quarantine,
 * and lists and restores quarantined records, all through the shell's composition services. Scans,
 * quarantine moves and restores run on Task.Run so the UI stays responsive, and their results are
 * written to the list views after the await, back on the UI thread. Each long action first checks
 * _shell.ServicesReady and disables its buttons inside try/finally, so the buttons come back on
 * whether the work succeeds or throws. The quarantine list is rebuilt from ListQuarantined on
 * construction, on activation, on Refresh and after every quarantine or restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveFen.Core.Licensing;
using SelveFen.Core.Quarantine;
using SelveFen.Core.Scan;
using Microsoft.Win32;

namespace SelveFen.App.Views;

/// <summary>
/// Primary protection actions: scan a folder (Downloads by default), show the
/// findings with their explanations, and move the chosen suspicious files into the
/// encrypted quarantine. The quarantine list with restore lives here too, so moved
/// files can be recovered from the UI.
/// </summary>
public partial class ProtectionView : UserControl, IScreenView
{
    private readonly IAppShell _shell;

    public ProtectionView(IAppShell shell)
    {
        _shell = shell;
        // InitializeComponent must come before RefreshQuarantineList, because QuarantineList is
        // declared in XAML and only exists once the component is initialized.
        InitializeComponent();
        RefreshQuarantineList();
    }

    /// <summary>
    /// Reloading on every activation picks up records that changed while the screen was hidden.
    /// </summary>
    public void OnActivated() => RefreshQuarantineList();

    private void ScanDownloadsClicked(object sender, RoutedEventArgs e) =>
        ScanAsync(AppComposition.DownloadsFolder, "Downloads");

    private void ScanFolderClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to scan" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The chosen path also serves as the label, so status messages show the full folder path.
        ScanAsync(dialog.FolderName, dialog.FolderName);
    }

    private async Task ScanAsync(string path, string label)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        SetScanEnabled(false);
        try
        {
            _shell.SetStatus($"Scanning {label}…");
            // The scan runs on a worker thread, and the rest of the method resumes on the UI
            // thread, where touching FindingsList is allowed.
            var findings = await Task.Run(() => _shell.Composition!.ScanEngine.ScanPath(path, false));

            // The list is cleared only after a successful scan, so a scan that throws leaves the
            // previous findings on screen.
            FindingsList.Items.Clear();
            foreach (var finding in findings)
            {
                var explanation = ScanFindingExplainer.Explain(finding);
                // Each row keeps the original ScanFinding, so a selection can be mapped back to
                // the object that QuarantineFile needs.
                FindingsList.Items.Add(new FindingRow(
                    finding.File,
                    finding.Threat,
                    finding.Reason,
                    finding.Severity.ToString(),
                    explanation.Title,
                    explanation.FullText,
                    finding));
            }

            _shell.SetStatus(findings.Count == 0
                ? $"Scan of {label} finished: no findings."
                : $"Scan of {label} finished: {findings.Count} finding(s). " +
                  "Select any of them and choose “Quarantine selected” to move them into the encrypted quarantine.");
        }
        catch (Exception ex)
        {
            _shell.ShowError($"Scanning {label} failed", ex);
        }
        finally
        {
            SetScanEnabled(true);
        }
    }

    private void SetScanEnabled(bool enabled)
    {
        // Quarantine selected is disabled along with both scan buttons, so a scan and a quarantine
        // run never change FindingsList at the same time.
        ScanDownloadsButton.IsEnabled = enabled;
        ScanFolderButton.IsEnabled = enabled;
        QuarantineSelectedButton.IsEnabled = enabled;
    }

    private async void QuarantineSelectedClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        // The selection is copied before the background work, so later clicks cannot change which
        // files are processed.
        var selected = FindingsList.SelectedItems.Cast<FindingRow>().Select(r => r.Finding).ToList();
        if (selected.Count == 0)
        {
            _shell.SetStatus("Select one or more scan findings first, then choose “Quarantine selected”.");
            return;
        }

        SetScanEnabled(false);
        try
        {
            var quarantined = new List<ScanFinding>();
            string? firstError = null;
            await Task.Run(() =>
            {
                // Each file has its own try, so one failure does not stop the rest, and only the
                // first error message is kept for the status line.
                foreach (var finding in selected)
                {
                    try
                    {
                        _shell.Composition!.Quarantine.QuarantineFile(
                            finding.File, finding.Threat, finding.Reason);
                        quarantined.Add(finding);
                    }
                    catch (Exception ex)
                    {
                        firstError ??= $"{finding.File}: {ex.Message}";
                    }
                }
            });

            // Items is copied with ToList because removing rows while enumerating the live
            // collection would break the loop; rows that failed to quarantine stay listed so they
            // can be retried.
            foreach (FindingRow row in FindingsList.Items.Cast<FindingRow>().ToList())
            {
                if (quarantined.Contains(row.Finding))
                {
                    FindingsList.Items.Remove(row);
                }
            }

            RefreshQuarantineList();
            // For example, with 5 files selected and 2 failing, this reads "Quarantined 3 of 5
            // file(s). First problem: …".
            _shell.SetStatus(firstError is null
                ? $"Quarantined {quarantined.Count} file(s) into the encrypted quarantine."
                : $"Quarantined {quarantined.Count} of {selected.Count} file(s). First problem: {firstError}");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Quarantining failed", ex);
        }
        finally
        {
            SetScanEnabled(true);
        }
    }

    private void RefreshQuarantineClicked(object sender, RoutedEventArgs e) => RefreshQuarantineList();

    private void RefreshQuarantineList()
    {
        // Unlike the click handlers, this checks only for a null Composition and does not call
        // ServicesReady, so the constructor can call it quietly before services exist.
        if (_shell.Composition is null)
        {
            return;
        }

        try
        {
            var records = _shell.Composition.Quarantine.ListQuarantined();
            // Clear runs after ListQuarantined returns, so a failed read keeps the old rows and
            // reports the error only on the status line.
            QuarantineList.Items.Clear();
            foreach (var record in records)
            {
                QuarantineList.Items.Add(new QuarantineRow(
                    record.Original, record.Threat,
                    record.Time, MainWindow.FormatBytes(record.Size), record));
            }
        }
        catch (Exception ex)
        {
            _shell.SetStatus($"Reading the quarantine list failed: {ex.Message}");
        }
    }

    private async void RestoreSelectedClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        if (QuarantineList.SelectedItem is not QuarantineRow selected)
        {
            _shell.SetStatus("Select a quarantined file first, then choose “Restore selected”.");
            return;
        }

        var record = selected.Record;

        try
        {
            // Require reports a missing licence by throwing FeatureNotLicensedException; the
            // handler returns before any button is disabled, and the quarantined file is left
            // untouched.
            _shell.Composition!.Gate.Require(Feature.RestoreCenter);
        }
        catch (FeatureNotLicensedException)
        {
            _shell.SetStatus("Restoring from quarantine is a Pro feature in SelveFen's tiers — the files stay safely quarantined either way.");
            MessageBox.Show(
                "Restoring from quarantine is a Pro feature in SelveFen's tiers — the files stay safely quarantined either way.",
                "Restore Center is a Pro feature", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the restore and refresh buttons are disabled; the scan buttons stay usable during a
        // restore.
        RestoreSelectedButton.IsEnabled = false;
        RefreshQuarantineButton.IsEnabled = false;
        try
        {
            // Restore returns the path the file was written back to, and that path is shown in the
            // status message.
            var restoredTo = await Task.Run(() => _shell.Composition.Quarantine.Restore(record.Quarantined));
            RefreshQuarantineList();
            _shell.SetStatus($"Restored to {restoredTo}.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Restoring failed", ex);
        }
        finally
        {
            RestoreSelectedButton.IsEnabled = true;
            RefreshQuarantineButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Severity is stored as its enum ToString text for display, while Finding carries the source
    /// object back to the quarantine step.
    /// </summary>
    public sealed record FindingRow(string File, string Threat, string Reason, string Severity, string ExplanationTitle, string Explanation, ScanFinding Finding);

    /// <summary>
    /// Size is preformatted with MainWindow.FormatBytes, and Record is kept so Restore can reach
    /// record.Quarantined.
    /// </summary>
    public sealed record QuarantineRow(string Original, string Threat, string Time, string Size, QuarantineRecord Record);
}
