/*
 * Runs the privacy screen's actions against the shell's composition: reading whether the
 * hosts-file block is applied, applying the built-in domain list, removing the block, fetching the
 * feed lists and applying their merged result, and evaluating a cookie against the cookie rules.
 * The three hosts actions disable all block buttons while they run and re-enable them in finally,
 * so this screen cannot start two hosts writes at once. Hosts writes run through Task.Run, and an
 * UnauthorizedAccessException is reported as needing administrator rights. Each action checks
 * ServicesReady first, while the block-state read simply returns when the composition is null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelveFen.Core.Licensing;
using SelveFen.Core.Privacy;
using SelveFen.Core.Tracking;

namespace SelveFen.App.Views;

/// <summary>
/// Privacy: applying/removing the tracker block in the Windows hosts file (built-in list, or the
/// merged lists fetched from the feeds, which need the Pro license), and cookie acceptance
/// evaluation.
/// </summary>
public partial class PrivacyView : UserControl, IScreenView
{
    private readonly IAppShell _shell;

    public PrivacyView(IAppShell shell)
    {
        _shell = shell;
        InitializeComponent();
    }

    /// <summary>
    /// The block state is read on each activation, not in the constructor, so the text stays empty
    /// until the screen is first shown.
    /// </summary>
    public void OnActivated() => RefreshBlockState();

    private void RefreshBlockState()
    {
        if (_shell.Composition == null) return;

        try
        {
            // IsBlockApplied is read on the UI thread; if reading it throws, the message goes into
            // the same text block rather than the status bar.
            BlockStateText.Text = _shell.Composition.HostsBlock.IsBlockApplied
                ? "The tracker block is currently applied in the hosts file."
                : "The tracker block is not currently applied in the hosts file.";
        }
        catch (Exception ex)
        {
            BlockStateText.Text = "Tracker block state could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// All three buttons are toggled together because each of them ends in a hosts-file write.
    /// </summary>
    private void SetBlockButtons(bool enabled)
    {
        ApplyBlockButton.IsEnabled = enabled;
        RemoveBlockButton.IsEnabled = enabled;
        UpdateListsButton.IsEnabled = enabled;
    }

    private async void ApplyBlockClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady()) return;
        SetBlockButtons(false);
        try
        {
            // The same BuiltinBlocklist.Domains collection supplies both the written domains and
            // the count in the status message.
            await Task.Run(() => _shell.Composition!.HostsBlock.ApplyBlock(BuiltinBlocklist.Domains));
            RefreshBlockState();
            _shell.SetStatus($"Applied the built-in tracker block ({BuiltinBlocklist.Domains.Count} domains) to the hosts file.");
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial gets a status line and an information box instead of ShowError's
            // error report.
            _shell.SetStatus("Applying the block requires administrator rights — run SelveFen as administrator, then try again. Nothing was changed.");
            MessageBox.Show("Writing the hosts file requires administrator rights. Run SelveFen as " +
                            "administrator to apply the block — nothing was changed.", "Administrator rights required",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Applying the tracker block failed", ex);
        }
        finally
        {
            // finally re-enables the buttons on every path, including both catch branches.
            SetBlockButtons(true);
        }
    }

    private async void RemoveBlockClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady()) return;
        SetBlockButtons(false);
        try
        {
            // Removal takes no domain list, so it works the same whichever list was applied last.
            await Task.Run(() => _shell.Composition!.HostsBlock.RemoveBlock());
            RefreshBlockState();
            _shell.SetStatus("Removed the tracker block from the hosts file. The rest of the file was left untouched.");
        }
        catch (UnauthorizedAccessException)
        {
            _shell.SetStatus("Removing the block requires administrator rights — run SelveFen as administrator, then try again. Nothing was changed.");
            MessageBox.Show("Writing the hosts file requires administrator rights. Run SelveFen as " +
                            "administrator to remove the block — nothing was changed.", "Administrator rights required",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Removing the tracker block failed", ex);
        }
        finally
        {
            SetBlockButtons(true);
        }
    }

    private async void UpdateListsClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady()) return;
        SetBlockButtons(false);

        try
        {
            _shell.SetStatus("Fetching the tracker lists from their feeds…");
            // The FeatureNotLicensedException handler below reports that nothing was fetched or
            // changed, which relies on that exception coming from this call, before the hosts
            // write.
            var snapshot = await _shell.Composition!.TrackerBlock.UpdateAsync();

            // Immediately replace the managed block with the freshly fetched merged list, so
            // what the user just fetched is the hosts file content that actually gets blocked.
            await Task.Run(() => _shell.Composition!.HostsBlock.ApplyBlock(snapshot.Domains));
            RefreshBlockState();

            // The results list is rebuilt only after a successful apply: first the merged total
            // and fetch time, then one line per source with its count, then each source error.
            FeedResultsList.Items.Clear();
            FeedResultsList.Items.Add($"Merged list applied: {snapshot.Domains.Count} domains (fetched {snapshot.FetchedAt.ToLocalTime():yyyy-MM-dd HH:mm}).");
            foreach (var (name, count) in snapshot.SourceCounts)
                FeedResultsList.Items.Add($"{name}: {count} domains");
            foreach (var error in snapshot.Errors)
                FeedResultsList.Items.Add("Source problem: " + error);

            // Source errors do not fail the update; the merged list is still applied, and only the
            // status wording changes, e.g. two errors give "2 source(s) reported problems".
            _shell.SetStatus(snapshot.Errors.Count == 0
                ? $"Tracker lists updated and applied: {snapshot.Domains.Count} domains blocked."
                : $"Tracker lists updated and applied ({snapshot.Domains.Count} domains); {snapshot.Errors.Count} source(s) reported problems — see the list above.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex, "Blocking with the built-in list above stays free — the feeds are what the Pro tier adds, "
                                       + "and nothing was fetched or changed.");
        }
        catch (UnauthorizedAccessException)
        {
            // Here the fetch succeeded but the hosts write was refused, so the fetched snapshot is
            // not applied and the results list keeps its previous content.
            _shell.SetStatus("The lists were fetched, but writing the hosts file requires administrator rights — run SelveFen as administrator to apply them.");
            MessageBox.Show("The tracker lists were fetched, but writing the hosts file requires administrator rights. " +
                            "Run SelveFen as administrator to apply them.", "Administrator rights required",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Updating the tracker lists failed", ex);
        }
        finally
        {
            SetBlockButtons(true);
        }
    }

    private void EvaluateCookieClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady()) return;

        // Name and domain are trimmed, and both an unchecked and an indeterminate box count as not
        // third-party.
        var ctx = new CookieContext(
            CookieNameBox.Text.Trim(),
            CookieDomainBox.Text.Trim(),
            CookieThirdPartyBox.IsChecked == true);

        try
        {
            // Evaluate and Explain receive the same context; the text shows the decision followed
            // by its explanation.
            var decision = _shell.Composition!.CookieRules.Evaluate(ctx);
            var explanation = _shell.Composition.CookieRules.Explain(ctx);
            CookieResultText.Text = $"{decision}: {explanation}";
            _shell.SetStatus($"Cookie “{CookieNameBox.Text.Trim()}” for “{CookieDomainBox.Text.Trim()}”: {decision}.");
        }
        catch (Exception ex)
        {
            _shell.ShowError("Evaluating the cookie failed", ex);
        }
    }
}
