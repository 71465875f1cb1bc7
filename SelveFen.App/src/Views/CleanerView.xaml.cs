/*
 * Drives the cleaning tab: a preview stores a clean plan, "Clean now" commits exactly that stored
 * plan, and undo reverses the most recent batch by its id. Duplicate search hashes files under the
 * listed folders and shows the resulting groups, and removal then acts on those stored groups.
 * Clean commits and duplicate removals both overwrite the same last-batch id, so undo always
 * targets whichever of them succeeded most recently in this session. Slow work runs on a
 * background task, and the involved buttons are disabled until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveFen.App;
using SelveFen.Core.Cleaning;
using Microsoft.Win32;

namespace SelveFen.App.Views;

/// <summary>
/// Cleaner tab: cleaning plan preview + commit (Clean now / Undo last clean), duplicate search
/// and identity keep list viewing. Identity keep is shown READ‑ONLY — editing is deliberately
/// not offered here. Commit moves exactly the previewed plan into holding.
/// </summary>
public partial class CleanerView : UserControl
{
    /// <summary>
    /// Gives access to the services container, the status bar and the error reporting; it is
    /// supplied once and never replaced.
    /// </summary>
    private readonly IAppShell _shell;
    /// <summary>
    /// Holds the plan from the last successful preview; it is null until a preview succeeds, and it
    /// is reset after a commit so each clean needs a fresh preview.
    /// </summary>
    private CleanPlan? _currentPlan;
    /// <summary>
    /// Id of the latest successful clean or duplicate-removal batch; it is cleared only after an
    /// undo succeeds, so a failed undo can be retried.
    /// </summary>
    private string? _lastBatchId;
    /// <summary>
    /// Starts as an empty array rather than null so the Count check in removal needs no null test.
    /// </summary>
    private IReadOnlyList<DuplicateGroup> _currentGroups = Array.Empty<DuplicateGroup>();
    /// <summary>
    /// Set while an undo or a duplicate removal runs, so the other stays disabled until it ends.
    /// </summary>
    private bool _undoRunning;
    private bool _removalRunning;

    public CleanerView(IAppShell shell)
    {
        _shell = shell;
        // The named controls exist only after InitializeComponent, so PopulateDefaults must run
        // after it.
        InitializeComponent();
        PopulateDefaults();
    }

    /// <summary>Fills the dedupe roots (Config defaults) and the IdentityKeep list (read-only).</summary>
    private void PopulateDefaults()
    {
        // A null Composition leaves the dedupe roots empty and shows only a single notice line in
        // the keep list.
        if (_shell.Composition == null)
        {
            // No services — the lists stay empty.
            IdentityKeepList.Items.Add("(Identity Keep list unavailable — services failed to start.)");
            return;
        }
        foreach (var root in _shell.Composition.DefaultDedupeRoots)
        {
            DedupeRootsList.Items.Add(root);
        }
        var keep = _shell.Composition.IdentityKeep;
        IdentityKeepList.Items.Add("Protected domains (logins on these sites are never cleaned):");
        foreach (var domain in keep.Domains)
        {
            IdentityKeepList.Items.Add("  " + domain);
        }
        // Empty string items act as visual spacers between the four headed sections of the list.
        IdentityKeepList.Items.Add(string.Empty);
        IdentityKeepList.Items.Add("Protected cookie names:");
        foreach (var name in keep.CookieNames)
        {
            IdentityKeepList.Items.Add("  " + name);
        }
        IdentityKeepList.Items.Add(string.Empty);
        IdentityKeepList.Items.Add("Protected cookie name prefixes:");
        foreach (var prefix in keep.CookiePrefixes)
        {
            IdentityKeepList.Items.Add("  " + prefix);
        }
        IdentityKeepList.Items.Add(string.Empty);
        IdentityKeepList.Items.Add("Protected local-storage patterns:");
        foreach (var pattern in keep.LocalStoragePatterns)
        {
            IdentityKeepList.Items.Add("  " + pattern);
        }
    }

    private async void PreviewCleanClicked(object sender, RoutedEventArgs e)
    {
        // Every service-backed handler returns silently when ServicesReady reports false; any
        // message is left to the shell.
        if (!_shell.ServicesReady())
        {
            return;
        }
        // Disabling both buttons stops a second preview or a commit from starting while this plan
        // is being built.
        PreviewCleanButton.IsEnabled = false;
        CleanNowButton.IsEnabled = false;
        try
        {
            _shell.SetStatus("Building the clean preview…");
            // The await resumes on the UI thread, so the list and text updates below can touch
            // controls directly.
            var plan = await Task.Run(() => _shell.Composition!.Cleaner.Preview());   // runs in the background
            // The plan is stored before the list is filled, so "Clean now" commits this object and
            // not the rows shown.
            _currentPlan = plan;
            CleanPlanList.Items.Clear();
            foreach (var file in plan.Files)
            {
                CleanPlanList.Items.Add(new CleanPlanRow(file.Path, MainWindow.FormatBytes(file.Size)));
            }
            CleanSummaryText.Text =
                $"Preview: {plan.Count} file(s), {MainWindow.FormatBytes(plan.TotalBytes)} total. " +
                "Nothing has been moved. “Clean now” moves exactly this list into holding.";
            _shell.SetStatus($"Clean preview ready: {plan.Count} file(s), {MainWindow.FormatBytes(plan.TotalBytes)}.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Building the clean preview failed", ex);
        }
        finally
        {
            PreviewCleanButton.IsEnabled = true;
            CleanNowButton.IsEnabled = true;
        }
    }

    private async void CleanNowClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }
        if (_currentPlan == null)
        {
            _shell.SetStatus("Run “Preview clean” first — “Clean now” executes exactly the plan shown.");
            return;
        }
        // The plan and composition are copied to locals so the background lambda works on this
        // exact plan, even if the field changes later.
        var plan = _currentPlan;
        var composition = _shell.Composition!;
        SetCleanButtons(false);
        try
        {
            // Execute returns a batch whose id, counts, byte total and audit path feed the summary
            // text below.
            var batch = await Task.Run(() => composition.Cleaner.Execute(plan));
            _lastBatchId = batch.BatchId;
            // Clearing the plan forces a new preview before another commit, so the same plan
            // cannot be executed twice.
            _currentPlan = null;
            CleanPlanList.Items.Clear();
            CleanSummaryText.Text =
                $"Cleaned {batch.RemovedCount} file(s), {MainWindow.FormatBytes(batch.TotalBytes)} — moved into holding " +
                $"(batch {batch.BatchId}), not deleted. Holding location: {composition.HoldingRoot}. " +
                $"Audit record: {batch.AuditPath}. “Undo last clean” puts everything back.";
            _shell.SetStatus($"Clean complete: {batch.RemovedCount} file(s) moved to holding. Batch {batch.BatchId}.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Cleaning failed", ex);
        }
        finally
        {
            SetCleanButtons(true);
        }
    }

    private async void UndoLastClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }
        if (_lastBatchId == null)
        {
            // _lastBatchId is never persisted, so only batches from this session can be undone.
            _shell.SetStatus("There is no clean or duplicate-removal batch from this session to undo yet.");
            return;
        }
        var batchId = _lastBatchId;
        SetCleanButtons(false);
        // Removal is also blocked during undo because a successful removal would overwrite
        // _lastBatchId.
        RemoveDuplicatesButton.IsEnabled = false;
        _undoRunning = true;
        try
        {
            await Task.Run(() => _shell.Composition!.Cleaner.Undo(batchId));
            // Only one batch is remembered, so after this an earlier batch can no longer be undone
            // from this tab.
            _lastBatchId = null;
            CleanSummaryText.Text = $"Batch {batchId} undone — every file was moved back to its original location.";
            _shell.SetStatus($"Undid batch {batchId}.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Undo failed", ex);
        }
        finally
        {
            _undoRunning = false;
            SetCleanButtons(true);
            RemoveDuplicatesButton.IsEnabled = true;
        }
    }

    private void SetCleanButtons(bool enabled)
    {
        CleanNowButton.IsEnabled = enabled;
        PreviewCleanButton.IsEnabled = enabled;
        UndoCleanButton.IsEnabled = enabled && !_removalRunning;
    }

    private void AddDedupeRootClicked(object sender, RoutedEventArgs e)
    {
        // Plain folder pickers allow several roots, one per pick.
        var picker = new OpenFolderDialog { Title = "Add a folder to the duplicate search" };
        // ShowDialog returns a nullable bool, so a cancelled dialog (false or null) adds nothing.
        if (picker.ShowDialog() != true)
        {
            return;
        }
        // Contains compares with string equality, which is exact and case-sensitive, so the same
        // folder typed in a different case is added again.
        if (!DedupeRootsList.Items.Contains(picker.FolderName))
        {
            DedupeRootsList.Items.Add(picker.FolderName);
        }
        _shell.SetStatus("Duplicate search folder added: " + picker.FolderName);
    }

    private async void FindDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }
        // The items are copied into a plain list on the UI thread so the background search never
        // reads the UI-bound collection.
        var roots = DedupeRootsList.Items.Cast<string>().ToList();
        if (roots.Count == 0)
        {
            _shell.SetStatus("Add at least one folder to search for duplicates.");
            return;
        }
        FindDuplicatesButton.IsEnabled = false;
        RemoveDuplicatesButton.IsEnabled = false;
        try
        {
            _shell.SetStatus("Searching for duplicates by content hash (the report is free on every tier)…");
            // The search calls the static DedupeFinder rather than a composition service, so the
            // report needs no licensed feature.
            var groups = await Task.Run(() => DedupeFinder.FindDuplicates(roots));
            _currentGroups = groups;
            DedupeList.Items.Clear();
            foreach (var group in groups)
            {
                // Held space is size times duplicate count, with the kept copy excluded; for
                // example, a 2 MB file with 3 duplicates shows 6 MB.
                DedupeList.Items.Add(new DedupeRow(
                    group.Keep,
                    group.Duplicates.Count.ToString(),
                    MainWindow.FormatBytes(group.Size),
                    MainWindow.FormatBytes(group.Size * group.Duplicates.Count),
                    group));
            }
            // Sums held space across all groups; for example, groups of 6 MB and 1 MB report 7 MB.
            var reclaimable = groups.Sum(g => g.Size * g.Duplicates.Count);
            _shell.SetStatus(groups.Count == 0
                ? "No duplicate files found in the selected folders."
                : $"Found {groups.Count} duplicate group(s); duplicates hold {MainWindow.FormatBytes(reclaimable)}. The report is the same on every tier.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Searching for duplicates failed", ex);
        }
        finally
        {
            FindDuplicatesButton.IsEnabled = true;
            RemoveDuplicatesButton.IsEnabled = !_undoRunning;
        }
    }

    private void DedupeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern match also covers a null selection, which happens when the list is cleared.
        if (DedupeList.SelectedItem is not DedupeRow row)
        {
            return;
        }
        // Full keep/duplicate detail for the selected group in the status bar.
        var group = row.Group;
        // The full duplicate paths are shown here because the row only displays the duplicate
        // count.
        _shell.SetStatus("Keep: " + group.Keep + "  |  Duplicates: " + string.Join("; ", group.Duplicates));
    }

    private async void RemoveDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }
        if (_currentGroups.Count == 0)
        {
            _shell.SetStatus("Run “Find duplicates” first — removal acts on the report shown.");
            return;
        }
        // The groups are captured so removal acts on the report that was found, even if a new
        // search replaces the field.
        var groups = _currentGroups;
        RemoveDuplicatesButton.IsEnabled = false;
        FindDuplicatesButton.IsEnabled = false;
        // Undo is blocked while this batch is pending, because its id would replace _lastBatchId.
        UndoCleanButton.IsEnabled = false;
        _removalRunning = true;
        try
        {
            var batch = await Task.Run(() => _shell.Composition!.DedupeRemover.RemoveDuplicates(groups));
            _lastBatchId = batch.BatchId;
            // The report is discarded after removal, so removing again needs a new search.
            _currentGroups = Array.Empty<DuplicateGroup>();
            DedupeList.Items.Clear();
            _shell.SetStatus(
                $"Removed {batch.RemovedCount} duplicate(s), {MainWindow.FormatBytes(batch.TotalBytes)} — moved " +
                $"into holding (batch {batch.BatchId}), not deleted. The kept copies were not touched. " +
                $"“Undo last clean” on this tab restores them.");
        }
        catch (SelveFen.Core.Licensing.FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(
                ex,
                "The duplicate report above is complete and identical either way — removal is what the Pro tier adds, and nothing was moved.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Removing duplicates failed", ex);
        }
        finally
        {
            _removalRunning = false;
            RemoveDuplicatesButton.IsEnabled = true;
            FindDuplicatesButton.IsEnabled = true;
            UndoCleanButton.IsEnabled = true;
        }
    }

    /// <summary>One planned clean item for the preview list.</summary>
    public sealed record CleanPlanRow(string Path, string Size);

    /// <summary>One duplicate group for the results list (keep-copy summary).</summary>
    public sealed record DedupeRow(string Keep, string DuplicateCount, string SizeEach, string HeldSpace, DuplicateGroup Group);
}
