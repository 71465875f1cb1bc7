// The Windows shell of SelveFen: the dashboard (license, Defender status, recent
// alerts), the Privacy tab (hosts-file tracker block from the built-in list or feeds, and
// a cookie-rule test bench), the on-demand scan and the Restore Center (scan findings,
// quarantine list), the Cleaner (dry-run previews, Identity Keep, undoable holding-area
// cleans) and Dedupe, the Update Center (app updates, driver safety sequence), Repair
// (Windows' own DISM / SFC / CHKDSK, explained in plain language) and the VPN wizard
// (keys + config + server script + kill switch + DNS pin). It talks only to the domain
// services through the AppComposition graph — no business logic lives here.
namespace SelveFen.App;

using SelveFen.Core.Alerts;
using SelveFen.Core.Cleaning;
using SelveFen.Core.Licensing;
using SelveFen.Core.Privacy;
using SelveFen.Core.Quarantine;
using SelveFen.Core.Repair;
using SelveFen.Core.Scan;
using SelveFen.Core.Security;
using SelveFen.Core.Tracking;
using SelveFen.Core.Updates;
using SelveFen.Core.Vpn;

/// <summary>
/// Every service call goes through _composition. If that graph fails to build in the constructor,
/// the form still opens and each handler stops at ServicesReady or a null check. Slow work runs
/// under Task.Run or an async service method and resumes through ConfigureAwait(true), which brings
/// it back to the UI thread where the lists, labels and buttons may be touched. Handlers turn off
/// their own buttons for the duration and turn them back on in finally, so a failed call never
/// leaves a button disabled.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// The plan last shown by Preview clean. Clean now runs exactly this object and then sets it to
    /// null, so every clean needs a fresh preview. Null means no preview is waiting. A failed
    /// preview leaves the earlier plan in place, because the field is only assigned after Preview
    /// returns.
    /// </summary>
    private CleanPlan? _currentPlan;
    /// <summary>
    /// Batch id of the most recent clean or duplicate removal in this session. It is the only batch
    /// Undo last clean can reach. Each new clean or removal overwrites it, and a successful undo
    /// sets it back to null. It lives only in memory, so a restart leaves nothing to undo from this
    /// button.
    /// </summary>
    private string? _lastBatchId;
    // While an undo or a duplicate removal runs, the other stays disabled: its batch id would be lost.
    private bool _undoRunning;
    /// <summary>
    /// True while RemoveDuplicatesClicked is running. CleanNowClicked reads it in its finally block
    /// so that finishing a clean does not turn Undo back on in the middle of a removal.
    /// </summary>
    private bool _removalRunning;
    /// <summary>
    /// Assigned once, in the constructor. It is null when building the composition threw; in that
    /// case _compositionError holds the exception message that ServicesReady and OnShown show to
    /// the user.
    /// </summary>
    private readonly AppComposition? _composition;
    private readonly string? _compositionError;
    /// <summary>
    /// Keys from the last Generate my keys click, held only in memory. SaveVpnConfigClicked refuses
    /// to run until this is set and takes the private key from here. Generating again replaces the
    /// whole set.
    /// </summary>
    private VpnKeyMaterial? _vpnKeys;

    // ==================== Cleaner tab (Free tier) ====================

    private void BuildCleanerTab()
    {
        // The tab is built during the constructor, before _composition exists. That works because
        // the handlers attached below look the composition up only when they are clicked.
        TabPage tab = new("Cleaner");

        _previewCleanButton.Text = "Preview clean";
        _previewCleanButton.Click += this.PreviewCleanClicked;
        _cleanNowButton.Text = "Clean now";
        _cleanNowButton.Click += this.CleanNowClicked;
        _undoCleanButton.Text = "Undo last clean";
        _undoCleanButton.Click += this.UndoLastClicked;
        // This placeholder stays until the first successful preview; a failed preview does not
        // change it.
        _cleanSummaryLabel.Text = "No preview yet. “Preview clean” lists what would be moved into holding — it changes nothing.";

        // The stack holds the button row, the summary label and the plan list. Only the plan list
        // is a fill row, so it takes all the height the other two leave.
        GroupBox planBox = new() { Text = "Cleaner — moves files into holding, never permanent deletion", Dock = DockStyle.Fill };
        planBox.Controls.Add(MakeStack(
            (MakeButtonRow(this._previewCleanButton, this._cleanNowButton, this._undoCleanButton), false),
            (this._cleanSummaryLabel, false),
            (this._cleanPlanList, true)));

        // Dedupe controls: the folder list feeds Find duplicates, and the resulting report feeds
        // Remove duplicates through _currentGroups.
        this._addDedupeRootButton.Text = "Add folder…";
        this._addDedupeRootButton.Click += this.AddDedupeRootClicked;
        this._findDuplicatesButton.Text = "Find duplicates";
        this._findDuplicatesButton.Click += this.FindDuplicatesClicked;
        this._removeDuplicatesButton.Text = "Remove duplicates (keep one copy)";
        this._removeDuplicatesButton.Click += this.RemoveDuplicatesClicked;
        // Selecting a report row only writes that group's paths to the status line; it does not
        // change what Remove duplicates acts on.
        this._dedupeList.SelectedIndexChanged += this.DedupeSelectionChanged;

        GroupBox dedupeBox = new() { Text = "Duplicates — the report is free; removal (into holding, undoable) is Pro", Dock = DockStyle.Fill };
        Label foldersLabel = new() { Text = "Folders searched:", AutoSize = true };
        // A fixed short height for the folder list. The results list below is the stack's only
        // fill row, so it gets the remaining space.
        this._dedupeRootsList.Height = 64;
        dedupeBox.Controls.Add(MakeStack(
            (foldersLabel, false),
            (this._dedupeRootsList, false),
            (MakeButtonRow(this._addDedupeRootButton, this._findDuplicatesButton, this._removeDuplicatesButton), false),
            (this._dedupeList, true)));

        // The Identity Keep box is display-only. Its contents come from the composition in
        // PopulateCleanerDefaults, and nothing on this tab edits them.
        GroupBox keepBox = new() { Text = "Identity Keep", Dock = DockStyle.Fill };
        this._identityKeepList.Dock = DockStyle.Fill;
        this._identityKeepList.HorizontalScrollbar = true;
        keepBox.Controls.Add(MakeStack(
            (MakeNote("Cleaning never deletes these logins."), false),
            (this._identityKeepList, true)));

        // Three rows split the tab 38/37/25 percent: the clean plan on top, dedupe in the middle
        // and Identity Keep at the bottom.
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 37F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
        grid.Controls.Add(planBox, 0, 0);
        grid.Controls.Add(dedupeBox, 0, 1);
        grid.Controls.Add(keepBox, 0, 2);
        tab.Controls.Add(grid);
        this._tabs.TabPages.Add(tab);
    }

    /// <summary>Fills in the Cleaner defaults from the composition: the standard dedupe
    /// search folders and the Identity Keep list (read-only here).</summary>
    private void PopulateCleanerDefaults()
    {
        // OnShown calls this method even when the composition failed. In that case the keep list
        // shows an explanation, and the dedupe folder list stays empty until the user adds
        // folders.
        if (this._composition == null)
        {
            this._identityKeepList.Items.Add("(Identity Keep list unavailable — services failed to start.)");
            return;
        }

        // Pre-fills the standard search folders. The user can add more through
        // AddDedupeRootClicked, but this tab has no control that removes one.
        foreach (string root in this._composition.DefaultDedupeRoots)
        {
            this._dedupeRootsList.Items.Add(root);
        }

        // Four sections follow, each a heading and then its entries indented by two spaces,
        // separated by blank rows. A section with no entries still shows its heading.
        IdentityKeep keep = this._composition.IdentityKeep;
        this._identityKeepList.Items.Add("Protected domains (logins on these sites are never cleaned):");
        foreach (string domain in keep.Domains)
        {
            this._identityKeepList.Items.Add("  " + domain);
        }

        this._identityKeepList.Items.Add(string.Empty);
        this._identityKeepList.Items.Add("Protected cookie names:");
        foreach (string name in keep.CookieNames)
        {
            this._identityKeepList.Items.Add("  " + name);
        }

        this._identityKeepList.Items.Add(string.Empty);
        this._identityKeepList.Items.Add("Protected cookie name prefixes:");
        foreach (string prefix in keep.CookiePrefixes)
        {
            this._identityKeepList.Items.Add("  " + prefix);
        }

        this._identityKeepList.Items.Add(string.Empty);
        this._identityKeepList.Items.Add("Protected local-storage patterns:");
        foreach (string pattern in keep.LocalStoragePatterns)
        {
            this._identityKeepList.Items.Add("  " + pattern);
        }
    }

    private async void PreviewCleanClicked(object? sender, EventArgs e)
    {
        // ServicesReady has already written the reason to the status line, so the handler simply
        // returns.
        if (!this.ServicesReady())
        {
            return;
        }

        // Disables Preview and Clean now while the plan is built. Undo stays available because it
        // works on an earlier batch, not on this plan.
        SetControlsEnabled(false, this._previewCleanButton, this._cleanNowButton);
        try
        {
            this.SetStatus("Building the clean preview…");
            // The Preview method group is bound on the UI thread and runs on a pool thread.
            // ConfigureAwait(true) brings the continuation back to the UI thread so the list can
            // be filled.
            CleanPlan plan = await Task.Run(this._composition!.Cleaner.Preview).ConfigureAwait(true);
            this._currentPlan = plan;

            // The list is rebuilt from scratch each time, so it always matches the plan just
            // stored in _currentPlan. Each row holds the path and the size as formatted by
            // FormatBytes.
            this._cleanPlanList.Items.Clear();
            foreach (PlannedFile file in plan.Files)
            {
                ListViewItem item = new(file.Path);
                item.SubItems.Add(FormatBytes(file.Size));
                this._cleanPlanList.Items.Add(item);
            }

            // Reports the plan's Count and TotalBytes. For example, a plan of 3 files totalling
            // 1,536 bytes reads "3 file(s), 1.5 KB total".
            this._cleanSummaryLabel.Text =
                $"Preview: {plan.Count} file(s), {FormatBytes(plan.TotalBytes)} total. Nothing has been moved. " +
                "“Clean now” moves exactly this list into holding.";
            this.SetStatus($"Clean preview ready: {plan.Count} file(s), {FormatBytes(plan.TotalBytes)}.");
        }
        catch (Exception ex)
        {
            this.ShowError("Building the clean preview failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._previewCleanButton, this._cleanNowButton);
        }
    }

    private async void CleanNowClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Clean now never builds a plan of its own. Without a preview it only explains what to do
        // and changes nothing.
        if (this._currentPlan == null)
        {
            this.SetStatus("Run “Preview clean” first — “Clean now” executes exactly the plan shown.");
            return;
        }

        // Copies the plan and composition into locals before the await. The lambda on the pool
        // thread then works on exactly the plan shown, even if the fields change while it runs.
        CleanPlan plan = this._currentPlan;
        AppComposition composition = this._composition!;
        // Undo is disabled too, so it cannot run against the previous batch while this clean is
        // moving files.
        SetControlsEnabled(false, this._cleanNowButton, this._previewCleanButton, this._undoCleanButton);
        try
        {
            CleanBatch batch = await Task.Run(() => composition.Cleaner.Execute(plan)).ConfigureAwait(true);
            // Overwrites any earlier batch id, so from now on Undo reaches only this clean.
            this._lastBatchId = batch.BatchId;
            // The plan is used once. Clearing it and its list forces a new preview before the next
            // clean.
            this._currentPlan = null;
            this._cleanPlanList.Items.Clear();
            // The summary includes the batch id, the holding location and the audit path, so the
            // user can find the moved files without undoing.
            this._cleanSummaryLabel.Text =
                $"Cleaned {batch.RemovedCount} file(s), {FormatBytes(batch.TotalBytes)} — moved into holding (batch {batch.BatchId}), " +
                $"not deleted. Holding location: {composition.HoldingRoot}. Audit record: {batch.AuditPath}. " +
                "“Undo last clean” puts everything back.";
            this.SetStatus($"Clean complete: {batch.RemovedCount} file(s) moved to holding. Batch {batch.BatchId}.");
        }
        catch (Exception ex)
        {
            this.ShowError("Cleaning failed", ex);
        }
        finally
        {
            // Preview and Clean now always come back on. Undo returns only if no duplicate removal
            // is holding it off.
            SetControlsEnabled(true, this._cleanNowButton, this._previewCleanButton);
            this._undoCleanButton.Enabled = !this._removalRunning;
        }
    }

    private async void UndoLastClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Null means nothing has been cleaned or removed since startup, or the last batch was
        // already undone.
        if (this._lastBatchId == null)
        {
            this.SetStatus("There is no clean or duplicate-removal batch from this session to undo yet.");
            return;
        }

        // Copied before the await, so the status text names the batch that was actually undone.
        string batchId = this._lastBatchId;
        // Remove duplicates is disabled and _undoRunning is set. That stops FindDuplicatesClicked
        // from turning removal back on, which would let a new batch id replace this one mid-undo.
        SetControlsEnabled(false, this._undoCleanButton, this._cleanNowButton, this._removeDuplicatesButton);
        this._undoRunning = true;
        try
        {
            await Task.Run(() => this._composition!.Cleaner.Undo(batchId)).ConfigureAwait(true);
            // Cleared only on success. A failed undo keeps the id, so the user can retry the same
            // batch.
            this._lastBatchId = null;
            this._cleanSummaryLabel.Text = $"Batch {batchId} undone — every file was moved back to its original location.";
            this.SetStatus($"Undid batch {batchId}.");
        }
        catch (Exception ex)
        {
            this.ShowError("Undo failed", ex);
        }
        finally
        {
            this._undoRunning = false;
            // All three come back on together, including Remove duplicates, which this handler
            // turned off.
            SetControlsEnabled(true, this._undoCleanButton, this._cleanNowButton, this._removeDuplicatesButton);
        }
    }

    private void AddDedupeRootClicked(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Add a folder to the duplicate search",
        };
        // A cancelled dialog adds nothing and leaves the status line as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Exact string match, case-sensitive. This prevents the same selected path from being
        // listed twice.
        if (!this._dedupeRootsList.Items.Contains(dialog.SelectedPath))
        {
            this._dedupeRootsList.Items.Add(dialog.SelectedPath);
        }

        // The status names the folder even when it was already in the list and nothing was added.
        this.SetStatus("Duplicate search folder added: " + dialog.SelectedPath);
    }

    private async void FindDuplicatesClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // A snapshot of the folder list taken on the UI thread. The background search reads this
        // copy, not the ListBox itself.
        List<string> roots = this._dedupeRootsList.Items.Cast<string>().ToList();
        if (roots.Count == 0)
        {
            this.SetStatus("Add at least one folder to search for duplicates.");
            return;
        }

        // Removal is disabled during the search so it cannot run against a report that is being
        // replaced.
        SetControlsEnabled(false, this._findDuplicatesButton, this._removeDuplicatesButton);
        try
        {
            this.SetStatus("Searching for duplicates by content hash (the report is free on every tier)…");
            // The search is a static call, not a composition service, and involves no license
            // gate. That is why the report comes out the same on every tier.
            IReadOnlyList<DuplicateGroup> groups = await Task.Run(() => DedupeFinder.FindDuplicates(roots))
                .ConfigureAwait(true);
            // Stored before the list is filled. Remove duplicates acts on this field, not on the
            // rows or the current selection.
            this._currentGroups = groups;

            this._dedupeList.Items.Clear();
            foreach (DuplicateGroup group in groups)
            {
                // The Tag holds the group so DedupeSelectionChanged can show its paths without
                // searching again.
                ListViewItem item = new(group.Keep) { Tag = group };
                item.SubItems.Add(group.Duplicates.Count.ToString());
                item.SubItems.Add(FormatBytes(group.Size));
                // Space held counts only the extra copies. For example, a 2 MB file with 3
                // duplicates shows 6.00 MB, because the kept copy is excluded.
                item.SubItems.Add(FormatBytes(group.Size * group.Duplicates.Count));
                this._dedupeList.Items.Add(item);
            }

            // The same per-group product, summed over every group, gives the total named in the
            // status line.
            long spaceHeld = groups.Sum(g => g.Size * g.Duplicates.Count);
            this.SetStatus(groups.Count == 0
                ? "No duplicate files found in the selected folders."
                : $"Found {groups.Count} duplicate group(s); duplicates hold {FormatBytes(spaceHeld)}. " +
                  "The report is the same on every tier.");
        }
        catch (Exception ex)
        {
            // On failure the previous report stays in both _currentGroups and the list, so removal
            // still matches what is on screen.
            this.ShowError("Searching for duplicates failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._findDuplicatesButton);
            // Find always comes back on. Removal stays off while an undo is running, so an undo's
            // batch id cannot be replaced.
            this._removeDuplicatesButton.Enabled = !this._undoRunning;
        }
    }

    private void DedupeSelectionChanged(object? sender, EventArgs e)
    {
        // Only the first selected row is reported, even though the list allows several to be
        // selected.
        if (this._dedupeList.SelectedItems.Count == 0 ||
            this._dedupeList.SelectedItems[0].Tag is not DuplicateGroup group)
        {
            return;
        }

        // Shows the kept path followed by every duplicate path, joined with "; ".
        this.SetStatus("Keep: " + group.Keep + "  |  Duplicates: " + string.Join("; ", group.Duplicates));
    }

    private async void RemoveDuplicatesClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // An empty report means no search has run, the last search found nothing, or the last
        // removal already consumed the report. In each case there is nothing to remove.
        if (this._currentGroups.Count == 0)
        {
            this.SetStatus("Run “Find duplicates” first — removal acts on the report shown.");
            return;
        }

        // A local copy, so the pool-thread call works on the report shown when the button was
        // pressed.
        IReadOnlyList<DuplicateGroup> groups = this._currentGroups;
        // Undo is disabled and _removalRunning is set, so neither an undo nor a finishing clean
        // can bring Undo back during the removal.
        SetControlsEnabled(false, this._removeDuplicatesButton, this._findDuplicatesButton, this._undoCleanButton);
        this._removalRunning = true;
        try
        {
            // This call is gated by license. A lock arrives as FeatureNotLicensedException and is
            // handled apart from real failures.
            CleanBatch batch = await Task.Run(() => this._composition!.DedupeRemover.RemoveDuplicates(groups))
                .ConfigureAwait(true);
            // Replaces any earlier clean batch id, so Undo last clean now restores this removal.
            this._lastBatchId = batch.BatchId;
            // The report is emptied after a removal, so a second removal needs a new search.
            this._currentGroups = Array.Empty<DuplicateGroup>();
            this._dedupeList.Items.Clear();
            this.SetStatus(
                $"Removed {batch.RemovedCount} duplicate(s), {FormatBytes(batch.TotalBytes)} — moved into holding (batch {batch.BatchId}), " +
                "not deleted. The kept copies were not touched. “Undo last clean” on this tab restores them.");
        }
        catch (FeatureNotLicensedException ex)
        {
            // On a lock, _currentGroups and the list are left as they were, so the report stays
            // visible and complete.
            ShowLockMessage(ex, "The duplicate report above is complete and identical either way — removal is what the Pro tier adds, and nothing was moved.");
        }
        catch (Exception ex)
        {
            this.ShowError("Removing duplicates failed", ex);
        }
        finally
        {
            // Undo is switched back on unconditionally here. An undo cannot have started
            // meanwhile, because this handler disabled its button.
            this._removalRunning = false;
            SetControlsEnabled(true, this._removeDuplicatesButton, this._findDuplicatesButton, this._undoCleanButton);
        }
    }

    // Cleaner / Dedupe controls.
    private readonly Button _previewCleanButton = new();

    private readonly Button _cleanNowButton = new();

    private readonly Button _undoCleanButton = new();

    private readonly Label _cleanSummaryLabel = new();

    /// <summary>
    /// Field initializers run before the constructor body, so every list view already has its
    /// columns when the Build methods place it.
    /// </summary>
    private readonly ListView _cleanPlanList = MakeListView(("File", 700), ("Size", 110));

    private readonly Button _addDedupeRootButton = new();

    private readonly Button _findDuplicatesButton = new();

    private readonly Button _removeDuplicatesButton = new();

    private readonly ListBox _dedupeRootsList = new();

    /// <summary>
    /// The column order matches the sub-items FindDuplicatesClicked adds: kept path, duplicate
    /// count, size of one copy, space held.
    /// </summary>
    private readonly ListView _dedupeList = MakeListView(("Keep this copy", 420), ("Duplicate copies", 110), ("Size each", 100), ("Space held by duplicates", 160));

    private readonly ListBox _identityKeepList = new();

    /// <summary>
    /// Starts as an empty array rather than null, so the Count check in RemoveDuplicatesClicked
    /// needs no null test.
    /// </summary>
    private IReadOnlyList<DuplicateGroup> _currentGroups = Array.Empty<DuplicateGroup>();

    private readonly TabControl _tabs = new();

    private readonly ToolStripStatusLabel _statusLabel = new();

    private readonly ToolStripStatusLabel _licenseLabel = new();

    private readonly ListBox _defenderList = new();

    private readonly ListBox _licenseList = new();

    private readonly ListBox _alertsList = new();

    private readonly Button _loadLicenseButton = new();

    private readonly Button _refreshAlertsButton = new();

    private readonly Label _blockStateLabel = new();

    private readonly Button _applyBlockButton = new();

    private readonly Button _removeBlockButton = new();

    private readonly Button _updateListsButton = new();

    private readonly ListBox _feedResultsList = new();

    private readonly TextBox _cookieNameBox = new();

    private readonly TextBox _cookieDomainBox = new();

    private readonly CheckBox _cookieThirdPartyBox = new();

    private readonly Button _evaluateCookieButton = new();

    private readonly Label _cookieResultLabel = new();

    private readonly Button _scanDownloadsButton = new();

    private readonly Button _scanFolderButton = new();

    private readonly Button _quarantineSelectedButton = new();

    /// <summary>
    /// Columns in the order ScanAsync fills them: file, threat, reason, severity.
    /// </summary>
    private readonly ListView _findingsList = MakeListView(("File", 460), ("Threat", 150), ("Reason", 220), ("Severity", 80));

    private readonly Button _refreshQuarantineButton = new();

    private readonly Button _restoreSelectedButton = new();

    /// <summary>
    /// Columns in the order RefreshQuarantineList fills them: original path, threat, time, size.
    /// </summary>
    private readonly ListView _quarantineList = MakeListView(("Original path", 420), ("Threat", 150), ("Quarantined at", 140), ("Size", 90));

    private readonly Button _runFullRepairButton = new();

    private readonly Button _runDismCheckButton = new();

    private readonly Button _runDismRestoreButton = new();

    private readonly Button _runSfcButton = new();

    private readonly Button _runChkdskButton = new();

    /// <summary>
    /// Columns in the order AddRepairStepRow fills them: tool name, status, plain-language meaning.
    /// </summary>
    private readonly ListView _repairStepsList = MakeListView(("Tool", 260), ("Result", 190), ("What it means", 520));

    private readonly Button _checkAppUpdatesButton = new();

    private readonly ListView _appUpdatesList = MakeListView(("Application", 300), ("Current version", 150), ("Available version", 150), ("Publisher", 220));

    private readonly Button _runDriverSequenceButton = new();

    /// <summary>
    /// Columns in the order RunDriverSequenceClicked fills them: device, version change, status,
    /// detail.
    /// </summary>
    private readonly ListView _driverOutcomesList = MakeListView(("Device", 240), ("Version change", 170), ("Status", 170), ("Detail", 360));

    private readonly ListBox _vpnStepsList = new();

    private readonly Button _generateKeysButton = new();

    private readonly TextBox _vpnPublicKeyBox = new();

    private readonly TextBox _vpnServerPublicKeyBox = new();

    private readonly TextBox _vpnEndpointBox = new();

    private readonly TextBox _vpnPresharedKeyBox = new();

    private readonly Button _saveVpnConfigButton = new();

    private readonly Button _saveVpnScriptButton = new();

    private readonly Button _detectWireGuardButton = new();

    private readonly Label _wireGuardPresenceLabel = new();

    private readonly Button _killSwitchOnButton = new();

    private readonly Button _killSwitchOffButton = new();

    private readonly Button _pinDnsButton = new();

    private readonly Button _resetDnsButton = new();

    /// <summary>
    /// Builds every tab before trying to create the composition, so the full window exists even
    /// when the services fail. The order of the Build calls sets the order of the tabs.
    /// </summary>
    public MainForm()
    {
        this.Text = "SelveFen";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ClientSize = new Size(1020, 720);
        this.MinimumSize = new Size(820, 560);

        this.BuildShell();
        this.BuildDashboardTab();
        this.BuildProtectionTab();
        this.BuildCleanerTab();
        this.BuildUpdateCenterTab();
        this.BuildPrivacyTab();
        this.BuildRepairTab();
        this.BuildVpnTab();

        // Any exception from building the graph is turned into a stored message instead of being
        // thrown. The form still opens, and OnShown explains the failure.
        try
        {
            this._composition = new AppComposition();
            // Every license change redraws the license box and the status-bar tier label through
            // RefreshLicenseUi.
            this._composition.LicenseChanged += (_, _) => this.RefreshLicenseUi();
        }
        catch (Exception ex)
        {
            this._compositionError = ex.Message;
        }

        // Both events are wired last, after the tabs exist. Shown fires when the window is first
        // displayed, and that is when the live views are filled.
        this._tabs.SelectedIndexChanged += this.OnTabChanged;
        this.Shown += this.OnShown;
    }

    // ==================== Shell ====================

    /// <summary>Builds the tab control and the status bar (status line + license label).</summary>
    private void BuildShell()
    {
        this._tabs.Dock = DockStyle.Fill;
        this.Controls.Add(this._tabs);

        // Spring makes the status text take all the spare width of the strip, which pushes the
        // license label to the far end.
        this._statusLabel.Spring = true;
        this._statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        this._statusLabel.Text = "Ready.";
        this._licenseLabel.Text = "License: —";

        StatusStrip strip = new();
        strip.Items.Add(this._statusLabel);
        strip.Items.Add(this._licenseLabel);
        this.Controls.Add(strip);
    }

    /// <summary>When the window first shows, fill in every live view — or explain why they
    /// are empty, out loud, if the composition graph failed to start.</summary>
    private void OnShown(object? sender, EventArgs e)
    {
        // Runs before the null check, because PopulateCleanerDefaults handles a missing
        // composition itself by writing its own explanation.
        this.PopulateCleanerDefaults();

        if (this._composition == null)
        {
            // With no services, each live view gets a line explaining why it is empty, all
            // carrying the same stored error message.
            this.SetStatus("SelveFen could not start its services: " + this._compositionError);
            this._licenseLabel.Text = "License: unavailable";
            this._defenderList.Items.Add("Defender status unavailable — services failed to start: " + this._compositionError);
            this._alertsList.Items.Add("(Alerts unavailable — services failed to start.)");
            return;
        }

        // Fills each live view once. RefreshDefender returns before the Defender status has
        // arrived, so the lists after it fill without waiting for it.
        this.RefreshLicenseUi();
        this.RefreshDefender();
        this.RefreshAlerts();
        this.RefreshQuarantineList();
        this.RefreshBlockState();
        this.PopulateVpnSteps();
    }

    private void OnTabChanged(object? sender, EventArgs e)
    {
        // Without services there is nothing to re-read, and the failure messages from OnShown stay
        // visible.
        if (this._composition == null)
        {
            return;
        }

        // The dashboard and privacy tabs re-read their state on every visit so they never
        // show a stale snapshot.
        if (this._tabs.SelectedTab?.Text == "Dashboard")
        {
            // Tabs are matched by their caption text. Renaming the Dashboard or Privacy tab in its
            // Build method would silently stop these refreshes.
            this.RefreshDefender();
            this.RefreshAlerts();
        }
        else if (this._tabs.SelectedTab?.Text == "Privacy")
        {
            this.RefreshBlockState();
        }
    }

    /// <summary>True when the composition graph is available for service calls; otherwise
    /// explains why nothing happened.</summary>
    private bool ServicesReady()
    {
        // The only gate most handlers use before dereferencing _composition with the
        // null-forgiving operator.
        if (this._composition != null)
        {
            return true;
        }

        this.SetStatus("SelveFen's services are unavailable: " + this._compositionError);
        return false;
    }

    private void SetStatus(string message)
    {
        this._statusLabel.Text = message;
    }

    /// <summary>
    /// For actions the user started: the message goes to the status line and a warning box.
    /// Background refreshes report only through the status line.
    /// </summary>
    private void ShowError(string context, Exception ex)
    {
        this.SetStatus(context + ": " + ex.Message);
        MessageBox.Show(this, ex.Message, context, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// A license lock is shown with an information icon, not as an error. The optional extra text
    /// follows the exception message after one space.
    /// </summary>
    private void ShowLockMessage(FeatureNotLicensedException ex, string? extra = null)
    {
        string message = extra == null ? ex.Message : ex.Message + " " + extra;
        this.SetStatus(message);
        MessageBox.Show(this, message, "Feature not in your tier", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ==================== Shell layout helpers ====================

    /// <summary>Sets <see cref="Control.Enabled"/> on several controls at once.</summary>
    private static void SetControlsEnabled(bool enabled, params Control[] controls)
    {
        foreach (Control control in controls)
        {
            control.Enabled = enabled;
        }
    }

    /// <summary>
    /// HideSelection is false so selected rows stay highlighted after focus moves to a button.
    /// MultiSelect lets Quarantine selected act on several findings at once.
    /// </summary>
    private static ListView MakeListView(params (string Name, int Width)[] columns)
    {
        ListView view = new()
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            Dock = DockStyle.Fill,
            HideSelection = false,
        };
        foreach ((string name, int width) in columns)
        {
            view.Columns.Add(name, width);
        }

        return view;
    }

    /// <summary>
    /// Uses binary units: 1,023 gives "1023 B", 1,536 gives "1.5 KB", and 5,242,880 gives "5.00
    /// MB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes + " B";
        }

        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024.0).ToString("0.0") + " KB";
        }

        // 1024*1024*1024 is 1,073,741,824, which still fits in an int, so this constant does not
        // overflow before it is compared with the long.
        if (bytes < 1024 * 1024 * 1024)
        {
            return (bytes / (1024.0 * 1024.0)).ToString("0.00") + " MB";
        }

        // Everything at or above 1 GiB is shown in GB with two decimals, however large it is.
        return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
    }

    private static Label MakeNote(string text)
    {
        // A height of zero in MaximumSize means no height limit. The label wraps at 940 pixels and
        // grows downward as far as the text needs.
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(940, 0),
            Padding = new Padding(0, 4, 0, 4),
        };
    }

    private static FlowLayoutPanel MakeButtonRow(params Control[] controls)
    {
        // WrapContents is false, so the buttons stay on one line. AutoSize lets the row take its
        // height from the buttons in it.
        FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
        foreach (Control control in controls)
        {
            // Only buttons get auto-sizing and padding. Any other control passed in keeps its own
            // size.
            if (control is Button button)
            {
                button.AutoSize = true;
                button.Padding = new Padding(8, 4, 8, 4);
            }

            panel.Controls.Add(control);
        }

        return panel;
    }

    private static TableLayoutPanel MakeStack(params (Control Control, bool Fill)[] rows)
    {
        // One column with one row per entry. Padding of 8 keeps the content away from the GroupBox
        // border.
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length, Padding = new Padding(8) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int i = 0; i < rows.Length; i++)
        {
            // A fill row takes 100 percent of what is left. If several rows are fill rows, they
            // share that space. All other rows take only their content's height.
            panel.RowStyles.Add(rows[i].Fill
                ? new RowStyle(SizeType.Percent, 100F)
                : new RowStyle(SizeType.AutoSize));
            // Every control is docked to fill its cell, overriding any Dock the caller set
            // earlier.
            rows[i].Control.Dock = DockStyle.Fill;
            panel.Controls.Add(rows[i].Control, 0, i);
        }

        return panel;
    }

    // ==================== Dashboard tab ====================

    /// <summary>The dashboard: Windows Defender status, license, and recent alerts.</summary>
    private void BuildDashboardTab()
    {
        TabPage tab = new("Dashboard");

        this._loadLicenseButton.Text = "Load license file…";
        this._loadLicenseButton.Click += this.LoadLicenseClicked;
        this._refreshAlertsButton.Text = "Refresh alerts";
        // Refreshing alerts re-reads the store. The same refresh also runs on every visit to this
        // tab.
        this._refreshAlertsButton.Click += (_, _) => this.RefreshAlerts();

        this._defenderList.Dock = DockStyle.Fill;
        this._licenseList.Dock = DockStyle.Fill;
        this._alertsList.Dock = DockStyle.Fill;
        this._alertsList.HorizontalScrollbar = true;

        GroupBox defenderBox = new() { Text = "Windows Defender", Dock = DockStyle.Fill };
        defenderBox.Controls.Add(this._defenderList);

        GroupBox licenseBox = new() { Text = "License", Dock = DockStyle.Fill };
        licenseBox.Controls.Add(MakeStack(
            (this._licenseList, true),
            (MakeButtonRow(this._loadLicenseButton), false)));

        GroupBox alertsBox = new() { Text = "Recent alerts", Dock = DockStyle.Fill };
        alertsBox.Controls.Add(MakeStack(
            (this._alertsList, true),
            (MakeButtonRow(this._refreshAlertsButton), false)));

        // Three rows of roughly a third of the height each: Defender, license, alerts.
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
        grid.Controls.Add(defenderBox, 0, 0);
        grid.Controls.Add(licenseBox, 0, 1);
        grid.Controls.Add(alertsBox, 0, 2);
        tab.Controls.Add(grid);

        this._tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// This is async void, so callers continue before the status arrives. Every exception is caught
    /// here, because nothing above could observe it.
    /// </summary>
    private async void RefreshDefender()
    {
        if (this._composition == null)
        {
            return;
        }

        try
        {
            // GetStatus can be slow, so it is read on a pool thread. The lines are then added back
            // on the UI thread.
            DefenderStatus status = await Task.Run(this._composition.DefenderStatusProvider.GetStatus)
                .ConfigureAwait(true);
            // The old lines are cleared only once a new status has arrived, so the previous view
            // stays visible during the read.
            this._defenderList.Items.Clear();
            foreach (string line in DefenderStatusSummary.Lines(status))
            {
                this._defenderList.Items.Add(line);
            }
        }
        catch (Exception ex)
        {
            // On failure the list is replaced with a single explanatory line, and the error also
            // goes to the status line.
            this._defenderList.Items.Clear();
            this._defenderList.Items.Add("Defender status could not be read: " + ex.Message);
            this.SetStatus("Defender status failed: " + ex.Message);
        }
    }

    private void RefreshAlerts()
    {
        if (this._composition == null)
        {
            return;
        }

        try
        {
            // A synchronous read of at most 20 records, done on the UI thread.
            IReadOnlyList<AlertRecord> recent = this._composition.AlertStore.ReadRecent(20);
            this._alertsList.Items.Clear();
            // An empty store shows a placeholder row rather than a blank list.
            if (recent.Count == 0)
            {
                this._alertsList.Items.Add("(No alerts recorded yet.)");
                return;
            }

            foreach (AlertRecord record in recent)
            {
                // Each row shows local time to the minute, the kind in brackets, the message and
                // the source in parentheses.
                this._alertsList.Items.Add(
                    $"{record.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm}  [{record.Kind}] {record.Message}  ({record.Source})");
            }
        }
        catch (Exception ex)
        {
            // On failure the list keeps its earlier rows and only the status line reports the
            // problem.
            this.SetStatus("Reading alerts failed: " + ex.Message);
        }
    }

    /// <summary>Refreshes the license box and the status-bar label from the composition's
    /// current license state — called at startup and by the <c>LicenseChanged</c> event.</summary>
    private void RefreshLicenseUi()
    {
        if (this._composition == null)
        {
            return;
        }

        // Both the state and the gate are read fresh on every call. Nothing about the license is
        // cached in the form.
        LicenseState state = this._composition.LicenseState;
        FeatureGate gate = this._composition.Gate;

        this._licenseLabel.Text = $"License: {state.EffectiveTier}";

        this._licenseList.Items.Clear();
        this._licenseList.Items.Add($"Tier: {state.EffectiveTier}");
        // An invalid license is described as running on the Free tier, matching the wording
        // LoadLicenseClicked uses.
        this._licenseList.Items.Add(state.IsValid ? "License status: Valid" : "License status: Invalid — running as Free");
        if (!string.IsNullOrEmpty(state.Info.Licensee))
        {
            this._licenseList.Items.Add("Licensed to: " + state.Info.Licensee);
        }

        if (!string.IsNullOrEmpty(state.Info.LicenseId))
        {
            this._licenseList.Items.Add("License ID: " + state.Info.LicenseId);
        }

        // DateTimeOffset.MinValue is treated as "no issue date", so no Issued line is shown for
        // it.
        if (state.Info.IssuedUtc != DateTimeOffset.MinValue)
        {
            this._licenseList.Items.Add($"Issued: {state.Info.IssuedUtc.ToLocalTime():yyyy-MM-dd}");
        }

        if (!string.IsNullOrEmpty(state.Problem))
        {
            this._licenseList.Items.Add("Problem: " + state.Problem);
        }

        this._licenseList.Items.Add(string.Empty);
        this._licenseList.Items.Add("Features:");
        // Lists every value of the Feature enum. Locked features name the lowest tier that would
        // enable them, as reported by the gate.
        foreach (Feature feature in Enum.GetValues<Feature>())
        {
            this._licenseList.Items.Add(gate.IsEnabled(feature)
                ? $"  {feature}: Enabled"
                : $"  {feature}: Locked (requires {gate.MinimumTier(feature)})");
        }
    }

    private void LoadLicenseClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        using OpenFileDialog dialog = new()
        {
            Title = "Load a SelveFen license file",
            Filter = "License files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // A cancelled dialog leaves the current license untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // ReloadLicense returns the new state synchronously. This handler writes only the
            // status line and does not redraw the license box itself.
            LicenseState state = this._composition!.ReloadLicense(dialog.FileName);
            // A rejected file is not an exception. It comes back as an invalid state, and the
            // status line adds that state's Problem text.
            this.SetStatus(state.IsValid
                ? $"License loaded: {state.EffectiveTier} tier."
                : "License not accepted — running as Free. " + state.Problem);
        }
        catch (Exception ex)
        {
            this.ShowError("Loading the license failed", ex);
        }
    }

    // ==================== Privacy tab ====================

    /// <summary>Tracker/Cookie Shield: the hosts-file block (built-in list / feeds) and a
    /// cookie-rule test bench where a cookie can be evaluated.</summary>
    private void BuildPrivacyTab()
    {
        TabPage tab = new("Privacy");

        // Apply and Remove work on the hosts file with the built-in list. Update lists goes
        // through the license-gated feed service first.
        this._applyBlockButton.Text = "Apply block (built-in list)";
        this._applyBlockButton.Click += this.ApplyBlockClicked;
        this._removeBlockButton.Text = "Remove block";
        this._removeBlockButton.Click += this.RemoveBlockClicked;
        this._updateListsButton.Text = "Update lists from feeds (Pro)";
        this._updateListsButton.Click += this.UpdateListsClicked;
        this._feedResultsList.Dock = DockStyle.Fill;
        this._feedResultsList.HorizontalScrollbar = true;

        GroupBox blockBox = new() { Text = "Tracker blocking (hosts file)", Dock = DockStyle.Fill };
        blockBox.Controls.Add(MakeStack(
            (this._blockStateLabel, false),
            (MakeButtonRow(this._applyBlockButton, this._removeBlockButton, this._updateListsButton), false),
            (this._feedResultsList, true)));

        // The checkbox sets the third-party flag of the CookieContext built in
        // EvaluateCookieClicked.
        this._cookieThirdPartyBox.Text = "Third-party cookie (set by a different site than the one being visited)";
        this._cookieThirdPartyBox.AutoSize = true;
        this._evaluateCookieButton.Text = "Evaluate";
        this._evaluateCookieButton.Click += this.EvaluateCookieClicked;
        this._cookieResultLabel.Text = "Enter a cookie name and domain, then choose “Evaluate”.";

        // Four columns: each label sizes to its text, and the two text boxes share the remaining
        // width 45/55.
        TableLayoutPanel inputs = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, AutoSize = true };
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inputs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        inputs.Controls.Add(new Label { Text = "Cookie name:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        this._cookieNameBox.Dock = DockStyle.Fill;
        inputs.Controls.Add(this._cookieNameBox, 1, 0);
        inputs.Controls.Add(new Label { Text = "Domain:", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0);
        this._cookieDomainBox.Dock = DockStyle.Fill;
        inputs.Controls.Add(this._cookieDomainBox, 3, 0);

        GroupBox cookieBox = new() { Text = "Cookie rules — test bench", Dock = DockStyle.Fill };
        cookieBox.Controls.Add(MakeStack(
            (MakeNote("How a cookie is decided, in order: 1) Identity Keep — a protected login/session cookie name or site is always allowed. " +
                      "2) Tracker list — a cookie whose domain is a known tracker domain (or a subdomain of one) is blocked. " +
                      "3) Third-party — any remaining cookie set by a different site than the one you are visiting is blocked. " +
                      "4) Anything else — an ordinary first-party cookie — is allowed."), false),
            (inputs, false),
            (this._cookieThirdPartyBox, false),
            (MakeButtonRow(this._evaluateCookieButton), false),
            (this._cookieResultLabel, false)));

        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        grid.Controls.Add(blockBox, 0, 0);
        grid.Controls.Add(cookieBox, 0, 1);
        tab.Controls.Add(grid);

        this._tabs.TabPages.Add(tab);

        // This placeholder is replaced by RefreshBlockState from OnShown, and again on each visit
        // to this tab.
        this._blockStateLabel.Text = "Tracker block state has not been checked yet.";
    }

    private void RefreshBlockState()
    {
        if (this._composition == null)
        {
            return;
        }

        try
        {
            // Reads whether the block is applied synchronously on the UI thread, and turns it into
            // one of two sentences.
            this._blockStateLabel.Text = this._composition.HostsBlock.IsBlockApplied
                ? "The tracker block is currently applied in the hosts file."
                : "The tracker block is not currently applied in the hosts file.";
        }
        catch (Exception ex)
        {
            // A read failure is shown in the label itself, not in the status line.
            this._blockStateLabel.Text = "Tracker block state could not be read: " + ex.Message;
        }
    }

    private async void ApplyBlockClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // All three buttons write the hosts file, so all three are disabled while any one of them
        // runs.
        SetControlsEnabled(false, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        try
        {
            // Uses the built-in domain list, which needs no feed fetch and no Pro license.
            await Task.Run(() => this._composition!.HostsBlock.ApplyBlock(BuiltinBlocklist.Domains))
                .ConfigureAwait(true);
            // Re-reads the file after the write, so the label reports what is actually there.
            this.RefreshBlockState();
            this.SetStatus($"Applied the built-in tracker block ({BuiltinBlocklist.Domains.Count} domains) to the hosts file.");
        }
        catch (UnauthorizedAccessException)
        {
            // A permission denial gets its own information box. Other failures go through
            // ShowError with a warning icon.
            this.SetStatus("Applying the block requires administrator rights — run SelveFen as administrator, then try again. Nothing was changed.");
            MessageBox.Show(this, "Writing the hosts file requires administrator rights. Run SelveFen as administrator to apply the block — nothing was changed.",
                "Administrator rights required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            this.ShowError("Applying the tracker block failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        }
    }

    private async void RemoveBlockClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        SetControlsEnabled(false, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        try
        {
            // Removes the block through the same service. The label is then refreshed from the
            // file.
            await Task.Run(() => this._composition!.HostsBlock.RemoveBlock()).ConfigureAwait(true);
            this.RefreshBlockState();
            this.SetStatus("Removed the tracker block from the hosts file. The rest of the file was left untouched.");
        }
        catch (UnauthorizedAccessException)
        {
            this.SetStatus("Removing the block requires administrator rights — run SelveFen as administrator, then try again. Nothing was changed.");
            MessageBox.Show(this, "Writing the hosts file requires administrator rights. Run SelveFen as administrator to remove the block — nothing was changed.",
                "Administrator rights required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            this.ShowError("Removing the tracker block failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        }
    }

    private async void UpdateListsClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        SetControlsEnabled(false, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        try
        {
            this.SetStatus("Fetching the tracker lists from their feeds…");
            // The feed fetch is awaited directly, without Task.Run. It is license-gated, and a
            // lock surfaces as FeatureNotLicensedException.
            TrackerListSnapshot snapshot = await this._composition!.TrackerBlock.UpdateAsync()
                .ConfigureAwait(true);

            // The merged domains are written with the same ApplyBlock call used for the built-in
            // list.
            await Task.Run(() => this._composition.HostsBlock.ApplyBlock(snapshot.Domains))
                .ConfigureAwait(true);
            this.RefreshBlockState();

            // The results list is cleared only after the write succeeded, so any failure leaves
            // the previous report visible.
            this._feedResultsList.Items.Clear();
            this._feedResultsList.Items.Add(
                $"Merged list applied: {snapshot.Domains.Count} domains (fetched {snapshot.FetchedAt.ToLocalTime():yyyy-MM-dd HH:mm}).");
            // One row per source with its domain count, followed by one row per source problem. A
            // partial fetch is still applied.
            foreach ((string source, int count) in snapshot.SourceCounts)
            {
                this._feedResultsList.Items.Add($"{source}: {count} domains");
            }

            foreach (string error in snapshot.Errors)
            {
                this._feedResultsList.Items.Add("Source problem: " + error);
            }

            // The two status texts differ only in whether they mention source problems, and how
            // many sources reported them.
            this.SetStatus(snapshot.Errors.Count == 0
                ? $"Tracker lists updated and applied: {snapshot.Domains.Count} domains blocked."
                : $"Tracker lists updated and applied ({snapshot.Domains.Count} domains); {snapshot.Errors.Count} source(s) reported problems — see the list above.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex, "Blocking with the built-in list above stays free — the feeds are what the Pro tier adds, and nothing was fetched or changed.");
        }
        catch (UnauthorizedAccessException)
        {
            // Here the fetch succeeded but the write was refused, so the hosts file is unchanged.
            this.SetStatus("The lists were fetched, but writing the hosts file requires administrator rights — run SelveFen as administrator to apply them.");
            MessageBox.Show(this, "The tracker lists were fetched, but writing the hosts file requires administrator rights. Run SelveFen as administrator to apply them.",
                "Administrator rights required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            this.ShowError("Updating the tracker lists failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._applyBlockButton, this._removeBlockButton, this._updateListsButton);
        }
    }

    private void EvaluateCookieClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Name and domain are trimmed. Empty values are passed on as they are, and the rule
        // service decides what they mean.
        CookieContext context = new(this._cookieNameBox.Text.Trim(), this._cookieDomainBox.Text.Trim(), this._cookieThirdPartyBox.Checked);
        try
        {
            // Evaluate and Explain are called separately with the same context: one gives the
            // decision, the other the reason shown after it.
            CookieDecision decision = this._composition!.CookieRules.Evaluate(context);
            string reason = this._composition.CookieRules.Explain(context);
            this._cookieResultLabel.Text = $"{decision}: {reason}";
            this.SetStatus($"Cookie “{this._cookieNameBox.Text.Trim()}” for “{this._cookieDomainBox.Text.Trim()}”: {decision}.");
        }
        catch (Exception ex)
        {
            this.ShowError("Evaluating the cookie failed", ex);
        }
    }

    // ==================== Protection (on-demand scan) and Restore Center tab ====================

    private void BuildProtectionTab()
    {
        TabPage tab = new("Protection");

        this._scanDownloadsButton.Text = "Scan Downloads";
        // The returned task is discarded. ScanAsync catches its own exceptions, so none goes
        // unobserved.
        this._scanDownloadsButton.Click += (_, _) => _ = this.ScanAsync(AppComposition.DownloadsFolder, "Downloads");
        this._scanFolderButton.Text = "Scan folder…";
        this._scanFolderButton.Click += this.ScanFolderClicked;
        this._quarantineSelectedButton.Text = "Quarantine selected";
        this._quarantineSelectedButton.Click += this.QuarantineSelectedClicked;
        this._refreshQuarantineButton.Text = "Refresh quarantine list";
        this._refreshQuarantineButton.Click += (_, _) => this.RefreshQuarantineList();
        this._restoreSelectedButton.Text = "Restore selected";
        this._restoreSelectedButton.Click += this.RestoreSelectedClicked;

        GroupBox scanBox = new() { Text = "On-demand scan", Dock = DockStyle.Fill };
        scanBox.Controls.Add(MakeStack(
            (MakeNote("This heuristic scan is free on every tier and its findings are identical regardless of license — a locked tier never changes what a scan reports."), false),
            (MakeButtonRow(this._scanDownloadsButton, this._scanFolderButton, this._quarantineSelectedButton), false),
            (this._findingsList, true)));

        GroupBox restoreBox = new() { Text = "Restore Center — quarantined files", Dock = DockStyle.Fill };
        restoreBox.Controls.Add(MakeStack(
            (this._quarantineList, true),
            (MakeButtonRow(this._refreshQuarantineButton, this._restoreSelectedButton), false)));

        // The scan box takes 55 percent of the height and the Restore Center 45 percent.
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        grid.Controls.Add(scanBox, 0, 0);
        grid.Controls.Add(restoreBox, 0, 1);
        tab.Controls.Add(grid);

        this._tabs.TabPages.Add(tab);
    }

    private void ScanFolderClicked(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Choose a folder to scan",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The chosen path serves as both the scan target and the label in the status text.
        _ = this.ScanAsync(dialog.SelectedPath, dialog.SelectedPath);
    }

    /// <summary>Scans <paramref name="path"/> off the UI thread and fills the findings
    /// table. The scan itself is free and identical on every tier — a locked tier never
    /// changes what a scan reports.</summary>
    private async Task ScanAsync(string path, string label)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Quarantine selected is disabled with the scan buttons, so it cannot act on findings that
        // are about to be replaced.
        SetControlsEnabled(false, this._scanDownloadsButton, this._scanFolderButton, this._quarantineSelectedButton);
        try
        {
            this.SetStatus($"Scanning {label}…");
            // ScanPath runs on a pool thread. The table is then replaced wholesale on the UI
            // thread.
            IReadOnlyList<ScanFinding> findings = await Task.Run(() => this._composition!.ScanEngine.ScanPath(path))
                .ConfigureAwait(true);

            this._findingsList.Items.Clear();
            foreach (ScanFinding finding in findings)
            {
                // The Tag keeps the finding object, so QuarantineSelectedClicked can pass its
                // file, threat and reason on.
                ListViewItem item = new(finding.File) { Tag = finding };
                item.SubItems.Add(finding.Threat);
                item.SubItems.Add(finding.Reason);
                item.SubItems.Add(finding.Severity.ToString());
                this._findingsList.Items.Add(item);
            }

            // An empty result still clears the table, so findings from an earlier scan do not
            // linger.
            this.SetStatus(findings.Count == 0
                ? $"Scan of {label} finished: no findings."
                : $"Scan of {label} finished: {findings.Count} finding(s). Select any of them and choose “Quarantine selected” to move them into the encrypted quarantine.");
        }
        catch (Exception ex)
        {
            this.ShowError($"Scanning {label} failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._scanDownloadsButton, this._scanFolderButton, this._quarantineSelectedButton);
        }
    }

    /// <summary>Moves every selected scan finding into the encrypted quarantine.</summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private async void QuarantineSelectedClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Collects the Tag of each selected row and skips rows whose Tag is not a ScanFinding. The
        // final Cast turns the nullable sequence into a non-nullable list.
        List<ScanFinding> selected = this._findingsList.SelectedItems
            .Cast<ListViewItem>()
            .Select(item => item.Tag as ScanFinding)
            .Where(finding => finding != null)
            .Cast<ScanFinding>()
            .ToList();
        if (selected.Count == 0)
        {
            this.SetStatus("Select one or more scan findings first, then choose “Quarantine selected”.");
            return;
        }

        SetControlsEnabled(false, this._quarantineSelectedButton, this._scanDownloadsButton, this._scanFolderButton);
        try
        {
            // Both locals are written on the pool thread and read only after the await, which
            // completes once the loop has finished.
            List<ScanFinding> quarantined = new();
            string? firstError = null;
            await Task.Run(() =>
            {
                foreach (ScanFinding finding in selected)
                {
                    try
                    {
                        // Each file is tried on its own. One failure is recorded and the loop
                        // moves on to the next file.
                        this._composition!.Quarantine.QuarantineFile(finding.File, finding.Threat, finding.Reason);
                        quarantined.Add(finding);
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept for the status line. Later failures are
                        // counted only through the shortfall in the total.
                        firstError ??= finding.File + ": " + ex.Message;
                    }
                }
            }).ConfigureAwait(true);

            // Iterates over a ToList copy, because removing items from the collection while
            // enumerating it would throw.
            foreach (ListViewItem item in this._findingsList.Items.Cast<ListViewItem>().ToList())
            {
                // Only rows whose finding was actually quarantined are removed. Failed files stay
                // listed so they can be retried.
                if (item.Tag is ScanFinding finding && quarantined.Contains(finding))
                {
                    this._findingsList.Items.Remove(item);
                }
            }

            this.RefreshQuarantineList();
            // For example, if 3 files were selected and 1 failed, the status reads "Quarantined 2
            // of 3 file(s)" and then names the failed file.
            this.SetStatus(firstError == null
                ? $"Quarantined {quarantined.Count} file(s) into the encrypted quarantine."
                : $"Quarantined {quarantined.Count} of {selected.Count} file(s). First problem: {firstError}");
        }
        catch (Exception ex)
        {
            this.ShowError("Quarantining failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._quarantineSelectedButton, this._scanDownloadsButton, this._scanFolderButton);
        }
    }

    private void RefreshQuarantineList()
    {
        if (this._composition == null)
        {
            return;
        }

        try
        {
            // A synchronous read on the UI thread. The list is cleared only after the read
            // succeeded.
            IReadOnlyList<QuarantineRecord> entries = this._composition.Quarantine.ListQuarantined();
            this._quarantineList.Items.Clear();
            foreach (QuarantineRecord entry in entries)
            {
                ListViewItem item = new(entry.Original) { Tag = entry };
                item.SubItems.Add(entry.Threat);
                // The quarantine time is shown exactly as the record's Time string holds it,
                // without reformatting.
                item.SubItems.Add(entry.Time);
                item.SubItems.Add(FormatBytes(entry.Size));
                this._quarantineList.Items.Add(item);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay and the status line reports the problem.
            this.SetStatus("Reading the quarantine list failed: " + ex.Message);
        }
    }

    /// <summary>Restores the selected quarantined file to its original location — a Pro feature.</summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private async void RestoreSelectedClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Only the first selected row is restored, even though the list allows several selections.
        if (this._quarantineList.SelectedItems.Count == 0 ||
            this._quarantineList.SelectedItems[0].Tag is not QuarantineRecord record)
        {
            this.SetStatus("Select a quarantined file first, then choose “Restore selected”.");
            return;
        }

        // Check the license up front so the UI can explain the lock before anything runs.
        try
        {
            // Require throws when Restore Center is locked. Checking here explains the lock before
            // anything is disabled or started.
            this._composition!.Gate.Require(Feature.RestoreCenter);
        }
        catch (FeatureNotLicensedException)
        {
            this.SetStatus("Restoring from quarantine is a Pro feature in SelveFen's tiers — the files stay safely quarantined either way.");
            MessageBox.Show(
                this,
                "Restoring from quarantine is a Pro feature in SelveFen's tiers — the files stay safely quarantined either way.",
                "Restore Center is a Pro feature",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        SetControlsEnabled(false, this._restoreSelectedButton, this._refreshQuarantineButton);
        try
        {
            // Passes the record's Quarantined value and gets back the path the file was restored
            // to. The list is then re-read.
            string restoredTo = await Task.Run(() => this._composition!.Quarantine.Restore(record.Quarantined))
                .ConfigureAwait(true);
            this.RefreshQuarantineList();
            this.SetStatus("Restored to " + restoredTo + ".");
        }
        catch (Exception ex)
        {
            this.ShowError("Restoring failed", ex);
        }
        finally
        {
            SetControlsEnabled(true, this._restoreSelectedButton, this._refreshQuarantineButton);
        }
    }

    // ==================== Repair tab ====================

    /// <summary>The controls that start a repair run — every one of them is disabled for
    /// the duration of a run so a second run cannot start concurrently.</summary>
    private Control[] RepairButtons => new Control[]
    {
        this._runFullRepairButton, this._runDismCheckButton, this._runDismRestoreButton, this._runSfcButton, this._runChkdskButton,
    };

    /// <summary>Repair: Windows' own DISM / SFC / CHKDSK, run one by one or as a full
    /// sequence, with their results explained in plain language.</summary>
    private void BuildRepairTab()
    {
        TabPage tab = new("Repair");

        this._runFullRepairButton.Text = "Run full repair";
        this._runFullRepairButton.Click += this.RunFullRepairClicked;
        this._runDismCheckButton.Text = "Check component store (DISM)";
        // Each async lambda becomes an async void handler. RunRepairToolAsync catches its own
        // exceptions, so none escapes to the message loop.
        this._runDismCheckButton.Click += async (_, _) => await this.RunRepairToolAsync(RepairTool.DismCheckHealth).ConfigureAwait(true);
        this._runDismRestoreButton.Text = "Repair component store (DISM)";
        this._runDismRestoreButton.Click += async (_, _) => await this.RunRepairToolAsync(RepairTool.DismRestoreHealth).ConfigureAwait(true);
        this._runSfcButton.Text = "System file check (SFC)";
        this._runSfcButton.Click += async (_, _) => await this.RunRepairToolAsync(RepairTool.SfcScanNow).ConfigureAwait(true);
        this._runChkdskButton.Text = "Disk check (CHKDSK)";
        this._runChkdskButton.Click += async (_, _) => await this.RunRepairToolAsync(RepairTool.ChkdskScan).ConfigureAwait(true);

        // The note and both button rows size to their content; the results list takes the rest of
        // the tab.
        tab.Controls.Add(MakeStack(
            (MakeNote("Repair runs Windows' own tools — DISM for the component store, SFC for protected system files, CHKDSK for the disk — " +
                      "and explains what they found in plain language. SelveFen adds no repair magic of its own. " +
                      "Repair is a Pro feature, and the tools need administrator rights to fix anything."), false),
            (MakeButtonRow(this._runFullRepairButton), false),
            (MakeButtonRow(this._runDismCheckButton, this._runDismRestoreButton, this._runSfcButton, this._runChkdskButton), false),
            (this._repairStepsList, true)));

        this._tabs.TabPages.Add(tab);
    }

    private async void RunFullRepairClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Every repair button is disabled, so no single tool can start during a full run.
        SetControlsEnabled(false, this.RepairButtons);
        try
        {
            this.SetStatus("Running the full repair sequence — DISM, then SFC, then CHKDSK. This can take a while…");
            // The full run is awaited without Task.Run, because the service call is itself
            // asynchronous.
            RepairReport report = await this._composition!.Repair.RunFullRepairAsync().ConfigureAwait(true);
            // The results are cleared only once the report is back, so a failed run leaves the
            // earlier rows in place.
            this._repairStepsList.Items.Clear();
            foreach (RepairStepResult step in report.Steps)
            {
                this.AddRepairStepRow(step);
            }

            // AllHealthy picks the message. RanAt is shown in local time to the minute.
            this.SetStatus(report.AllHealthy
                ? $"Repair finished at {report.RanAt.ToLocalTime():HH:mm}: nothing is left broken that these tools can see."
                : $"Repair finished at {report.RanAt.ToLocalTime():HH:mm}: some problems remain — see the list above.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            // Ordinary failures go to the status line only, with no message box. Lock exceptions
            // are handled apart, above.
            this.SetStatus("Repair failed: " + ex.Message);
        }
        finally
        {
            SetControlsEnabled(true, this.RepairButtons);
        }
    }

    private async Task RunRepairToolAsync(RepairTool tool)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        SetControlsEnabled(false, this.RepairButtons);
        try
        {
            this.SetStatus("Running " + ToolDisplayName(tool) + "…");
            RepairStepResult result = await this._composition!.Repair.RunToolAsync(tool).ConfigureAwait(true);
            // Appends one row and never clears the list, so single-tool results pile up below
            // earlier rows.
            this.AddRepairStepRow(result);
            this.SetStatus(ToolDisplayName(tool) + ": " + result.PlainLanguage);
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.SetStatus(ToolDisplayName(tool) + " failed: " + ex.Message);
        }
        finally
        {
            SetControlsEnabled(true, this.RepairButtons);
        }
    }

    private void AddRepairStepRow(RepairStepResult step)
    {
        // The Tag keeps the step result. The Result column shows its Status enum name.
        ListViewItem item = new(ToolDisplayName(step.Tool)) { Tag = step };
        item.SubItems.Add(step.Status.ToString());
        item.SubItems.Add(step.PlainLanguage);
        this._repairStepsList.Items.Add(item);
    }

    private static string ToolDisplayName(RepairTool tool)
    {
        // Any tool without a friendly name falls back to its enum name.
        return tool switch
        {
            RepairTool.DismCheckHealth => "DISM — component store check",
            RepairTool.DismRestoreHealth => "DISM — component store repair",
            RepairTool.SfcScanNow => "SFC — system file check",
            RepairTool.ChkdskScan => "CHKDSK — disk check",
            _ => tool.ToString(),
        };
    }

    // ==================== Update Center tab ====================

    private void BuildUpdateCenterTab()
    {
        TabPage tab = new("Update Center");

        this._checkAppUpdatesButton.Text = "Check for app updates";
        this._checkAppUpdatesButton.Click += this.CheckAppUpdatesClicked;

        GroupBox appBox = new() { Text = "Application updates (Pro)", Dock = DockStyle.Fill };
        appBox.Controls.Add(MakeStack(
            (MakeButtonRow(this._checkAppUpdatesButton), false),
            (this._appUpdatesList, true)));

        this._runDriverSequenceButton.Text = "Run driver safety sequence";
        this._runDriverSequenceButton.Click += this.RunDriverSequenceClicked;

        // The app box and the driver box split the tab height evenly.
        GroupBox driverBox = new() { Text = "Driver updates (Total) — the safety sequence is mandatory, not a setting", Dock = DockStyle.Fill };
        driverBox.Controls.Add(MakeStack(
            (MakeNote("Drivers are matched to your hardware IDs, must be signed + WHQL, get a restore point first, install one at a time, " +
                      "and roll back automatically if a device reports an error."), false),
            (MakeButtonRow(this._runDriverSequenceButton), false),
            (this._driverOutcomesList, true)));

        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        grid.Controls.Add(appBox, 0, 0);
        grid.Controls.Add(driverBox, 0, 1);
        tab.Controls.Add(grid);

        this._tabs.TabPages.Add(tab);
    }

    private async void CheckAppUpdatesClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Only this button is disabled. The driver sequence below can run at the same time.
        SetControlsEnabled(false, this._checkAppUpdatesButton);
        try
        {
            this.SetStatus("Checking installed applications for updates…");
            // License-gated. A lock arrives as FeatureNotLicensedException.
            AppUpdateCheckResult result = await this._composition!.UpdateCenter.CheckForAppUpdatesAsync().ConfigureAwait(true);

            this._appUpdatesList.Items.Clear();
            foreach (AppUpdate update in result.Updates)
            {
                ListViewItem item = new(update.App.Name) { Tag = update };
                item.SubItems.Add(update.App.Version);
                item.SubItems.Add(update.AvailableVersion);
                item.SubItems.Add(update.App.Publisher);
                this._appUpdatesList.Items.Add(item);
            }

            // InstalledCount is the number of applications checked, which may be far more than the
            // number of updates listed.
            this.SetStatus(result.Updates.Count == 0
                ? $"Checked {result.InstalledCount} installed application(s) at {result.CheckedAt.ToLocalTime():HH:mm}: everything is up to date."
                : $"Checked {result.InstalledCount} installed application(s): {result.Updates.Count} update(s) available. Checking only reports — nothing was installed.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            // Failures show only the exception message in the status line, with no context prefix.
            this.SetStatus(ex.Message);
        }
        finally
        {
            SetControlsEnabled(true, this._checkAppUpdatesButton);
        }
    }

    private async void RunDriverSequenceClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        SetControlsEnabled(false, this._runDriverSequenceButton);
        try
        {
            this.SetStatus("Running the driver safety sequence — one driver at a time…");
            // The sequence is awaited as a whole. The outcomes are listed only once the whole run
            // is done.
            DriverUpdateRunReport report = await this._composition!.DriverUpdates.RunSafetySequenceAsync().ConfigureAwait(true);

            this._driverOutcomesList.Items.Clear();
            foreach (DriverUpdateOutcome outcome in report.Outcomes)
            {
                ListViewItem item = new(outcome.Candidate.DeviceName) { Tag = outcome };
                // The version change reads current → new. For example, 1.0 and 1.2 give "1.0 →
                // 1.2".
                item.SubItems.Add(outcome.Candidate.CurrentVersion + " → " + outcome.Candidate.NewVersion);
                item.SubItems.Add(outcome.Status.ToString());
                item.SubItems.Add(outcome.Detail);
                this._driverOutcomesList.Items.Add(item);
            }

            // Zero outcomes means the catalog offered nothing. In that case the outcomes list is
            // left empty.
            this.SetStatus(report.Outcomes.Count == 0
                ? "The driver catalog offered no updates for this machine."
                : $"Driver safety sequence finished: {report.Outcomes.Count} candidate(s) processed, one at a time.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.SetStatus(ex.Message);
        }
        finally
        {
            SetControlsEnabled(true, this._runDriverSequenceButton);
        }
    }

    // ==================== VPN tab ====================

    /// <summary>The controls that write keys/configs or change system networking — disabled
    /// for the duration of their operation so nothing runs twice at once.</summary>
    private Control[] VpnButtons => new Control[]
    {
        this._generateKeysButton, this._saveVpnConfigButton, this._saveVpnScriptButton,
        this._detectWireGuardButton, this._killSwitchOnButton, this._killSwitchOffButton,
        this._pinDnsButton, this._resetDnsButton,
    };

    /// <summary>Builds the VPN wizard tab: the wizard's steps, key generation, the server
    /// details and config / setup-script export, and the kill switch and DNS controls.</summary>
    private void BuildVpnTab()
    {
        TabPage tab = new("VPN");

        // The wizard remembers the keys it just generated so the config section below can
        // use them without a second generation step — the private key itself never leaves
        // this PC.
        this._vpnStepsList.Dock = DockStyle.Fill;
        this._vpnStepsList.HorizontalScrollbar = true;

        this._generateKeysButton.Text = "Generate my keys";
        this._generateKeysButton.Click += this.GenerateKeysClicked;
        // The public key box is read-only because its value comes only from key generation.
        this._vpnPublicKeyBox.ReadOnly = true;
        this._vpnPublicKeyBox.Width = 520;
        this._vpnServerPublicKeyBox.Width = 520;
        this._vpnEndpointBox.Width = 260;
        this._vpnPresharedKeyBox.Width = 520;

        this._saveVpnConfigButton.Text = "Save WireGuard config…";
        this._saveVpnConfigButton.Click += this.SaveVpnConfigClicked;
        this._saveVpnScriptButton.Text = "Save server setup script…";
        this._saveVpnScriptButton.Click += this.SaveVpnScriptClicked;
        this._detectWireGuardButton.Text = "Check for the official WireGuard app";
        this._detectWireGuardButton.Click += this.DetectWireGuardClicked;
        this._wireGuardPresenceLabel.Text = "Official WireGuard app: not checked yet.";
        this._wireGuardPresenceLabel.AutoSize = true;

        this._killSwitchOnButton.Text = "Turn kill switch ON";
        // Each safety button hands RunVpnActionAsync a name, a delegate that calls the service,
        // and the text to show on success.
        this._killSwitchOnButton.Click += async (_, _) => await this.RunVpnActionAsync("kill switch", () => this._composition!.Vpn.EnableKillSwitchAsync(), "Kill switch ON: Windows Firewall now blocks all outbound traffic except WireGuard itself.").ConfigureAwait(true);
        this._killSwitchOffButton.Text = "Turn kill switch OFF";
        this._killSwitchOffButton.Click += async (_, _) => await this.RunVpnActionAsync("kill switch", () => this._composition!.Vpn.DisableKillSwitchAsync(), "Kill switch OFF: the firewall rules were removed.").ConfigureAwait(true);
        this._pinDnsButton.Text = "Pin DNS (1.1.1.1 / 9.9.9.9)";
        this._pinDnsButton.Click += async (_, _) => await this.RunVpnActionAsync("DNS pinning", () => this._composition!.Vpn.PinDnsAsync(), "DNS pinned to 1.1.1.1 / 9.9.9.9 on the first network adapter.").ConfigureAwait(true);
        this._resetDnsButton.Text = "Reset DNS to automatic";
        this._resetDnsButton.Click += async (_, _) => await this.RunVpnActionAsync("DNS reset", () => this._composition!.Vpn.ResetDnsAsync(), "DNS reset to automatic (DHCP).").ConfigureAwait(true);

        // The keys, server and safety boxes stack under the steps list in rows of 22, 26 and 22
        // percent, below the steps list's 30 percent.
        GroupBox keysBox = new() { Text = "Your keys (generated on this PC — the private key never leaves it)", Dock = DockStyle.Fill };
        keysBox.Controls.Add(MakeStack(
            (MakeButtonRow(this._generateKeysButton), false),
            (MakeLabeledRow("Your public key (goes in the server's config):", this._vpnPublicKeyBox), false)));

        GroupBox serverBox = new() { Text = "Your server (from the setup script's output)", Dock = DockStyle.Fill };
        serverBox.Controls.Add(MakeStack(
            (MakeLabeledRow("Server public key:", this._vpnServerPublicKeyBox), false),
            (MakeLabeledRow("Server address (IP:port):", this._vpnEndpointBox), false),
            (MakeLabeledRow("Preshared key (must match the server's):", this._vpnPresharedKeyBox), false),
            (MakeButtonRow(this._saveVpnConfigButton, this._saveVpnScriptButton, this._detectWireGuardButton), false),
            (this._wireGuardPresenceLabel, false)));

        GroupBox killBox = new() { Text = "Safety (administrator rights required)", Dock = DockStyle.Fill };
        killBox.Controls.Add(MakeStack(
            (MakeNote("The kill switch is blunt on purpose: with it on, if the tunnel drops, nothing else can leave this PC either. " +
                      "Turning it off removes exactly the two rules turning it on added."), false),
            (MakeButtonRow(this._killSwitchOnButton, this._killSwitchOffButton, this._pinDnsButton, this._resetDnsButton), false)));

        GroupBox stepsBox = new() { Text = "How the wizard works", Dock = DockStyle.Fill };
        stepsBox.Controls.Add(this._vpnStepsList);

        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 26F));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
        grid.Controls.Add(stepsBox, 0, 0);
        grid.Controls.Add(keysBox, 0, 1);
        grid.Controls.Add(serverBox, 0, 2);
        grid.Controls.Add(killBox, 0, 3);
        tab.Controls.Add(grid);

        this._tabs.TabPages.Add(tab);
    }

    /// <summary>A label next to a control in one row.</summary>
    private static FlowLayoutPanel MakeLabeledRow(string label, Control control)
    {
        // The label's top padding of 6 pixels lowers it to sit level with the text box beside it.
        FlowLayoutPanel row = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        row.Controls.Add(control);
        return row;
    }

    /// <summary>Lists the wizard's steps once, from the VPN service.</summary>
    private void PopulateVpnSteps()
    {
        // The Count check makes a second call add nothing, so the steps are listed only once.
        if (this._composition == null || this._vpnStepsList.Items.Count > 0)
        {
            return;
        }

        foreach (string step in this._composition.Vpn.Steps)
        {
            this._vpnStepsList.Items.Add(step);
        }
    }

    private void GenerateKeysClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        try
        {
            // Replaces any earlier keys. A config saved before this still holds the old private
            // key.
            this._vpnKeys = this._composition!.Vpn.GenerateKeys();
            // Only the public key is shown. The private key stays in _vpnKeys until a config is
            // saved.
            this._vpnPublicKeyBox.Text = this._vpnKeys.PublicKeyBase64;

            // Adopt the generated preshared key as a convenience default when the box is
            // empty; the user may replace it with the server's.
            if (string.IsNullOrWhiteSpace(this._vpnPresharedKeyBox.Text))
            {
                this._vpnPresharedKeyBox.Text = this._vpnKeys.PresharedKeyBase64;
            }

            // This message tells the user that the private key will exist on disk only in the
            // saved config file.
            this.SetStatus("Your WireGuard keys were generated on this PC. Your private key exists only in the config you save — keep that file private.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.ShowError("Generating keys failed", ex);
        }
    }

    private void SaveVpnConfigClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        // Without keys there is no private key to write, so the dialog is never opened.
        if (this._vpnKeys == null)
        {
            this.SetStatus("Generate your keys first — the config is written around them.");
            return;
        }

        using SaveFileDialog dialog = new()
        {
            Title = "Save the WireGuard config for the official WireGuard app",
            Filter = "WireGuard config (*.conf)|*.conf",
            FileName = "selvefen.conf",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The private key comes from memory. Blank server key, preshared key or endpoint
            // fields become null through NullIfBlank.
            VpnProfile profile = new(
                this._vpnKeys.PrivateKeyBase64,
                NullIfBlank(this._vpnServerPublicKeyBox.Text),
                NullIfBlank(this._vpnPresharedKeyBox.Text),
                NullIfBlank(this._vpnEndpointBox.Text));
            string config = this._composition!.Vpn.BuildClientConfig(profile);
            // WriteAllText replaces any existing file at the chosen path.
            File.WriteAllText(dialog.FileName, config);
            // IsComplete picks the message. An incomplete profile is still saved, with the
            // service's placeholders where the server details go.
            this.SetStatus(profile.IsComplete
                ? $"Config saved to {dialog.FileName}. Import it into the official WireGuard app to run the tunnel."
                : $"Config saved to {dialog.FileName} — with placeholders where the server's public key and address go. " +
                  "Fill those in the wizard and save again before importing.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.ShowError("Saving the config failed", ex);
        }
    }

    private void SaveVpnScriptClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        using SaveFileDialog dialog = new()
        {
            Title = "Save the server setup script (run it as root on your VPS)",
            Filter = "Shell script (*.sh)|*.sh",
            FileName = "deploy-wireguard-server.sh",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The script does not depend on the generated keys, so it can be saved before keys
            // exist.
            string script = this._composition!.Vpn.BuildServerDeployScript();
            File.WriteAllText(dialog.FileName, script);
            this.SetStatus(
                $"Server setup script saved to {dialog.FileName}. Copy it to your Debian/Ubuntu VPS and run it as root; " +
                "it prints the server keys the wizard asks for.");
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.ShowError("Saving the server setup script failed", ex);
        }
    }

    private void DetectWireGuardClicked(object? sender, EventArgs e)
    {
        if (!this.ServicesReady())
        {
            return;
        }

        try
        {
            // Only reports whether the app is installed and where its executable is. The result
            // goes to both the label and the status line.
            WireGuardClientPresence presence = this._composition!.Vpn.DetectWireGuardClient();
            this._wireGuardPresenceLabel.Text = presence.IsInstalled
                ? "Official WireGuard app: found at " + presence.ExecutablePath
                : "Official WireGuard app: NOT installed — get it free from wireguard.com, then import your saved config.";
            this.SetStatus(this._wireGuardPresenceLabel.Text);
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            this.ShowError("Checking for the WireGuard app failed", ex);
        }
    }

    /// <summary>Runs one kill-switch or DNS action: disables the VPN controls, reports a
    /// license lock calmly, and surfaces any other failure in the status line.</summary>
    private async Task RunVpnActionAsync(string name, Func<Task> action, string successMessage)
    {
        // All eight VPN buttons are disabled, including key and config export, while one firewall
        // or DNS action runs.
        SetControlsEnabled(false, this.VpnButtons);
        try
        {
            // Awaited on the UI context, so the success or failure message is set on the UI
            // thread.
            await action().ConfigureAwait(true);
            this.SetStatus(successMessage);
        }
        catch (FeatureNotLicensedException ex)
        {
            ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            // Other failures are prefixed with the action name, for example "VPN DNS pinning
            // failed: ".
            this.SetStatus("VPN " + name + " failed: " + ex.Message);
        }
        finally
        {
            SetControlsEnabled(true, this.VpnButtons);
        }
    }

    private static string? NullIfBlank(string text)
    {
        // Whitespace-only text becomes null. Any other text is trimmed, so stray spaces around a
        // pasted key or address are dropped.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
