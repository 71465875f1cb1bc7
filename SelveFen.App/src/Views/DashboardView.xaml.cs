/*
 * Drives the dashboard from the shell's composition. The constructor fills in the license details,
 * Defender status and alerts, then starts a one-time search for a license file. OnActivated
 * refreshes the first three each time the screen is shown. When the composition is null, every
 * path returns early, and only the constructor writes "unavailable" lines into the lists. The
 * manual file dialog and the offer card both end in LoadLicenseFrom, so a file chosen either way
 * goes through ReloadLicense and gets the same status messages. Slow reads (Defender status,
 * candidate search) run through Task.Run, and their results are written to controls after the
 * await.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveFen.Core.Alerts;
using SelveFen.Core.Licensing;
using SelveFen.Core.Security;
using Microsoft.Win32;

namespace SelveFen.App.Views;

/// <summary>
/// Dashboard: license status from the services (tier, feature availability, details), read-only
/// Windows-side Defender status, recent alerts, and an offer to load a license file found in the
/// user's folders.
/// </summary>
public partial class DashboardView : UserControl, IScreenView
{
    private readonly IAppShell _shell;

    // When no working license is loaded, the app looks for a license file the user may simply not
    // have pointed it at yet and offers the preferred candidate. A candidate that does NOT verify is
    // offered with the SAME load flow, so pressing load explains exactly what is wrong with it.
    private LicenseCandidate? _offeredCandidate;
    /// <summary>
    /// Guards DiscoverLicenseAsync so the search runs at most once per view instance, no matter how
    /// often the screen is activated.
    /// </summary>
    private bool _discoveryDone;

    public DashboardView(IAppShell shell)
    {
        _shell = shell;
        InitializeComponent();

        if (_shell.Composition == null)
        {
            // Services failed to start: status checks and alerts stay "unavailable" rather than
            // pretending.
            DefenderList.Items.Add("Defender status unavailable — services failed to start: " + _shell.CompositionError);
            AlertsList.Items.Add("(Alerts unavailable — services failed to start.)");
            return;
        }

        RefreshLicenseUi();
        // The discards let the constructor return while the Defender read and the license search
        // continue; each of those methods catches its own failures, so nothing awaits them.
        _ = RefreshDefenderAsync();
        RefreshAlerts();
        _ = DiscoverLicenseAsync();
    }

    /// <summary>
    /// Runs on each visit without repeating discovery; refreshing the license UI can hide the offer
    /// card once a valid paid license is loaded.
    /// </summary>
    public void OnActivated()
    {
        if (_shell.Composition == null) return;
        _ = RefreshDefenderAsync();
        RefreshAlerts();
        RefreshLicenseUi();
    }

    private async Task RefreshDefenderAsync()
    {
        var composition = _shell.Composition;
        if (composition == null) return;

        try
        {
            // Read-only Windows-state check off the UI thread.
            var status = await Task.Run(composition.DefenderStatusProvider.GetStatus);
            // The list is cleared only after the await completes, so the previous lines stay
            // visible during the read; on failure the catch replaces them with the error instead.
            DefenderList.Items.Clear();
            foreach (var line in DefenderStatusSummary.Lines(status))
                DefenderList.Items.Add(line);
        }
        catch (Exception ex)
        {
            DefenderList.Items.Clear();
            DefenderList.Items.Add("Defender status could not be read: " + ex.Message);
            _shell.SetStatus("Defender status failed: " + ex.Message);
        }
    }

    private void RefreshAlertsClicked(object sender, RoutedEventArgs e) => RefreshAlerts();

    private void RefreshAlerts()
    {
        if (_shell.Composition == null) return;

        try
        {
            // At most 20 alerts are requested; each is shown with its UTC timestamp converted to
            // local time, its kind in brackets and its source in parentheses.
            var alerts = _shell.Composition.AlertStore.ReadRecent(20);
            AlertsList.Items.Clear();
            if (alerts.Count == 0)
            {
                AlertsList.Items.Add("(No alerts recorded yet.)");
                return;
            }

            foreach (var a in alerts)
                AlertsList.Items.Add($"{a.TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm}  [{a.Kind}] {a.Message}  ({a.Source})");
        }
        catch (Exception ex)
        {
            // On failure the list keeps whatever it showed before, and only the status bar reports
            // the error.
            _shell.SetStatus("Reading alerts failed: " + ex.Message);
        }
    }

    public void RefreshLicenseUi()
    {
        if (_shell.Composition == null) return;
        var composition = _shell.Composition;
        var state = composition.LicenseState;
        var gate = composition.Gate;

        // EffectiveTier is shown rather than Info.Tier, which matches the "running as Free"
        // wording used when IsValid is false.
        TierValue.Text = state.EffectiveTier.ToString();
        LicenseStatusValue.Text = state.IsValid ? "Valid" : "Invalid — running as Free";
        LicenseeValue.Text = string.IsNullOrEmpty(state.Info.Licensee) ? "—" : state.Info.Licensee;
        LicenseIdValue.Text = string.IsNullOrEmpty(state.Info.LicenseId) ? "—" : state.Info.LicenseId;
        // DateTimeOffset.MinValue counts as "no issue date" and is shown as a dash, like an empty
        // licensee or ID.
        IssuedValue.Text = state.Info.IssuedUtc == DateTimeOffset.MinValue ? "—" : state.Info.IssuedUtc.ToLocalTime().ToString("yyyy-MM-dd");
        StoredAtValue.Text = composition.LicenseFilePath;
        if (!string.IsNullOrEmpty(state.Problem))
        {
            LicenseProblemText.Text = "Problem: " + state.Problem;
            LicenseProblemText.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseProblemText.Visibility = Visibility.Collapsed;
        }

        FeatureList.Items.Clear();
        // Adds one line per Feature enum value; a locked feature names the minimum tier the gate
        // reports for it.
        foreach (Feature feature in Enum.GetValues<Feature>())
        {
            FeatureList.Items.Add(gate.IsEnabled(feature)
                ? $"{feature}: Enabled"
                : $"{feature}: Locked (requires {gate.MinimumTier(feature)})");
        }

        // Once a license is loaded there is nothing left to offer.
        if (state.IsValid && state.EffectiveTier != LicenseTier.Free)
            OfferCard.Visibility = Visibility.Collapsed;
    }

    private void LoadLicenseClicked(object sender, RoutedEventArgs e)
    {
        // The dialog opens only when ServicesReady returns true.
        if (!_shell.ServicesReady()) return;

        var dialog = new OpenFileDialog
        {
            Title = "Load a SelveFen license file",
            Filter = "License files (*.lic;*.json)|*.lic;*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            InitialDirectory = AppComposition.DownloadsFolder
        };
        // A cancelled or closed dialog returns here without touching the license.
        if (dialog.ShowDialog() != true) return;

        LoadLicenseFrom(dialog.FileName);
    }

    /// <summary>
    /// Opens the folder this build reads/stores the license file in, in Explorer.
    /// </summary>
    private void OpenLicenseFolderClicked(object sender, RoutedEventArgs e)
    {
        if (_shell.Composition == null) return;
        var folder = Path.GetDirectoryName(_shell.Composition.LicenseFilePath);
        if (string.IsNullOrEmpty(folder)) return;

        try
        {
            // The folder is wrapped in quotes so that a path containing spaces reaches Explorer as
            // a single argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _shell.ShowError("Opening the license folder failed", ex);
        }
    }

    /// <summary>The one load flow shared by the manual dialog and a discovered candidate.</summary>
    private void LoadLicenseFrom(string path)
    {
        try
        {
            // A file that fails verification comes back as a state with IsValid false and a
            // Problem, which is shown in the status bar; only thrown exceptions reach ShowError.
            var state = _shell.Composition!.ReloadLicense(path);
            _shell.SetStatus(state.IsValid
                ? $"License loaded: {state.EffectiveTier} tier. It is stored at {_shell.Composition.LicenseFilePath} and stays loaded at the next launch."
                : "License not accepted — running as Free. " + state.Problem);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Loading the license failed", ex);
        }
    }

    /// <summary>
    /// Once per launch (never repeated on every dashboard activation): if no working license is
    /// loaded yet, look for a license file in the configured search folders and offer the
    /// preferred candidate. Anything found but not verifying is still offered.
    /// </summary>
    private async Task DiscoverLicenseAsync()
    {
        if (_discoveryDone || _shell.Composition == null) return;
        // The flag is set before any early return or await, so a second call during the search, or
        // after a failure, returns immediately.
        _discoveryDone = true;

        var composition = _shell.Composition;
        if (composition.LicenseState.IsValid && composition.LicenseState.EffectiveTier != LicenseTier.Free)
            return; // already running with a working license — nothing to offer, nothing to search

        try
        {
            // The search runs on a worker thread with the configured folders and the
            // LicenseService; PreferredCandidate picks one result, or null when there is nothing
            // to offer.
            var candidates = await Task.Run(() => LicenseDiscovery.FindCandidates(
                composition.LicenseSearchFolders, composition.LicenseService));
            var offered = LicenseDiscovery.PreferredCandidate(candidates);
            if (offered == null) return;

            _offeredCandidate = offered;
            // For a valid candidate the text names its tier and licensee; for an invalid one it
            // names only the file and path.
            OfferText.Text = offered.State.IsValid
                ? $"Found a license file: {offered.FileName} ({offered.State.Info.Tier} tier, licensed to {offered.State.Info.Licensee}). " +
                  $"It is at {offered.Path}. Load it now?"
                : $"Found a license file: {offered.FileName}. It is at {offered.Path}. " +
                  "It does not verify as-is — loading it will show exactly what is wrong.";
            OfferCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // The search is entirely optional — a failure here must never block the dashboard,
            // which is fully usable without it.
            _shell.SetStatus("License file search failed: " + ex.Message);
        }
    }

    private void OfferLoadClicked(object sender, RoutedEventArgs e)
    {
        // _offeredCandidate stays set after Dismiss, but the card holding this button is then
        // hidden.
        if (_offeredCandidate == null || !_shell.ServicesReady()) return;
        LoadLicenseFrom(_offeredCandidate.Path);
    }

    /// <summary>
    /// Dismiss only hides the card, and it cannot reappear in this instance because discovery never
    /// runs again.
    /// </summary>
    private void OfferDismissClicked(object sender, RoutedEventArgs e) => OfferCard.Visibility = Visibility.Collapsed;
}
