/*
 * Runs the update screen's two operations, checking installed applications for updates and running
 * the driver safety sequence, each through a service on the shell's composition. Each handler
 * checks service readiness, disables only its own button, awaits the service, rebuilds its list
 * from the result and writes a summary status. Unlicensed use goes to the shell's lock message,
 * other exceptions show their bare message, and the button is re-enabled in finally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SelveFen.Core.Licensing;
using SelveFen.Core.Updates;

namespace SelveFen.App.Views;

/// <summary>
/// Update Center — application update checks and the driver safety sequence.
/// Checking for application updates only reports; driver updates run one device at a time.
/// </summary>
public partial class UpdateCenterView : UserControl
{
    /// <summary>
    /// Shell that supplies readiness, status text, the lock message and both update services; set
    /// once in the constructor.
    /// </summary>
    private readonly IAppShell _shell;

    public UpdateCenterView(IAppShell shell)
    {
        _shell = shell;
        InitializeComponent();
    }

    private async void CheckAppUpdatesClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        // Only this button is disabled, so the driver sequence button stays usable while a check
        // runs.
        CheckAppUpdatesButton.IsEnabled = false;
        try
        {
            _shell.SetStatus("Checking installed applications for updates…");
            AppUpdateCheckResult check = await _shell.Composition.UpdateCenter.CheckForAppUpdatesAsync();
            // Cleared after the await returns, so a failed or locked check leaves the earlier rows
            // in place.
            AppUpdatesList.Items.Clear();
            foreach (AppUpdate update in check.Updates)
            {
                // Installed version and publisher come from the update's App, the available
                // version from the update itself.
                AppUpdatesList.Items.Add(new AppUpdateRow(
                    update.App.Name,
                    update.App.Version,
                    update.AvailableVersion,
                    update.App.Publisher));
            }

            // With no updates the summary gives the check time in local hours and minutes;
            // otherwise both counts, e.g. 40 installed and 3 updates.
            _shell.SetStatus(check.Updates.Count == 0
                ? $"Checked {check.InstalledCount} installed application(s) at {check.CheckedAt.ToLocalTime():HH:mm}: everything is up to date."
                : $"Checked {check.InstalledCount} installed application(s): {check.Updates.Count} update(s) available. Checking only reports — nothing was installed.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.SetStatus(ex.Message);
        }
        finally
        {
            CheckAppUpdatesButton.IsEnabled = true;
        }
    }

    private async void RunDriverSequenceClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        RunDriverSequenceButton.IsEnabled = false;
        try
        {
            _shell.SetStatus("Running the driver safety sequence — one driver at a time…");
            DriverUpdateRunReport report = await _shell.Composition.DriverUpdates.RunSafetySequenceAsync();
            // Cleared after the await returns, so a failed or locked run keeps the previous
            // outcomes.
            DriverOutcomesList.Items.Clear();
            foreach (DriverUpdateOutcome outcome in report.Outcomes)
            {
                // VersionChange joins the current and new versions with an arrow, e.g. "1.0 →
                // 1.2"; Status shows the enum name.
                DriverOutcomesList.Items.Add(new DriverOutcomeRow(
                    outcome.Candidate.DeviceName,
                    outcome.Candidate.CurrentVersion + " → " + outcome.Candidate.NewVersion,
                    outcome.Status.ToString(),
                    outcome.Detail));
            }

            // An empty outcome list is reported as the catalog offering nothing rather than as a
            // finished sequence.
            _shell.SetStatus(report.Outcomes.Count == 0
                ? "The driver catalog offered no updates for this machine."
                : $"Driver safety sequence finished: {report.Outcomes.Count} candidate(s) processed, one at a time.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.SetStatus(ex.Message);
        }
        finally
        {
            RunDriverSequenceButton.IsEnabled = true;
        }
    }

    /// <summary>One pending application update row bound to the check-for-updates list.</summary>
    public sealed record AppUpdateRow(string Name, string CurrentVersion, string AvailableVersion, string Publisher);

    /// <summary>One driver candidate's final outcome row bound to the safety-sequence list.</summary>
    public sealed record DriverOutcomeRow(string Device, string VersionChange, string Status, string Detail);
}
