/*
 * Hosts the screens and shows license and status information, whether or not the services were
 * built. Navigation labels create each view on first use and cache it, and each view receives this
 * window as its shell. License changes raised by the composition refresh the tier badge, the
 * status text and the dashboard. Dropped files are filtered for a license name and reloaded
 * through the composition, with the result or error shown on the status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelveFen.App.Views;
using SelveFen.Core.Licensing;

namespace SelveFen.App
{
    /// <summary>
    /// The app shell: a left nav rail with views swapped into the content area, a tier badge, a status
    /// line, drag-and-drop license support, and a custom "locked feature" prompt that explains the
    /// upgrade instead of a generic error.
    /// </summary>
    public partial class MainWindow : Window, IAppShell
    {
        /// <summary>
        /// Keyed by navigation label; each view is created once and reused, so its state survives
        /// switching screens.
        /// </summary>
        private readonly Dictionary<string, UserControl> _screens = new();
        /// <summary>
        /// Kept separately so RefreshLicenseChrome can reach the dashboard; null until it is first
        /// shown.
        /// </summary>
        private DashboardView? _dashboard;

        public MainWindow(AppComposition? composition, string? compositionError)
        {
            Composition = composition;
            CompositionError = compositionError;
            InitializeComponent();

            if (Composition != null)
            {
                // ReloadLicense raises this only after the gated services are rebuilt, so the
                // chrome reads the new tier.
                Composition.LicenseChanged += (_, _) => RefreshLicenseChrome();
            }
            Loaded += OnLoaded;
        }

        public AppComposition? Composition { get; }
        public string? CompositionError { get; }

        /// <summary>True when the composition root built ok; otherwise shows a readable explanation.</summary>
        public bool ServicesReady()
        {
            // Views call this before touching the composition; a false result has already put the
            // reason on the status line.
            if (Composition != null) return true;
            SetStatus("SelveFen's services are unavailable: " + CompositionError);
            return false;
        }

        public void SetStatus(string message) => StatusText.Text = message;

        public void ShowError(string context, Exception ex)
        {
            SetStatus(context + ": " + ex.Message);
            MessageBox.Show(this, ex.Message, context, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowLockMessage(FeatureNotLicensedException ex, string? extra = null)
        {
            var message = extra == null ? ex.Message : ex.Message + " " + extra;
            SetStatus(message);
            MessageBox.Show(this, message, "Feature not in your tier", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Composition == null)
            {
                SetStatus("SelveFen could not start its services: " + CompositionError);
                LicenseStatusText.Text = "License: unavailable";
                TierBadge.Text = "Unavailable";
            }
            else
            {
                RefreshLicenseChrome();
            }
            // Selecting the first item raises NavSelectionChanged, which shows the Dashboard even
            // when the composition is null.
            NavListBox.SelectedIndex = 0;
        }

        private void NavSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem can be null, for example when the selection is cleared.
            if (NavListBox.SelectedItem is not ListBoxItem item)
            {
                return;
            }
            // The label comes from the XAML items and must match an arm of the switch in
            // ShowScreen.
            var name = (string)item.Content;
            ShowScreen(name);
        }

        private void ShowScreen(string name)
        {
            // Only the first visit builds the view; an unknown label throws instead of showing an
            // empty area.
            if (!_screens.TryGetValue(name, out var view))
            {
                view = name switch
                {
                    "Dashboard" => _dashboard = new DashboardView(this),
                    "Protection" => new ProtectionView(this),
                    "Cleaner" => new CleanerView(this),
                    "Update Center" => new UpdateCenterView(this),
                    "Privacy" => new PrivacyView(this),
                    "Repair" => new RepairView(this),
                    "VPN Wizard" => new VpnView(this),
                    _ => throw new InvalidOperationException($"Unknown screen '{name}'."),
                };
                _screens[name] = view;
            }
            ScreenHost.Content = view;
            // OnActivated runs on every visit, not only on the first.
            if (view is IScreenView screen)
            {
                screen.OnActivated();
            }
        }

        private void RefreshLicenseChrome()
        {
            if (Composition == null) return;
            var tier = Composition.LicenseState.EffectiveTier;
            LicenseStatusText.Text = $"License: {tier}";
            TierBadge.Text = tier == LicenseTier.Free ? "Free tier" : $"{tier} tier";
            _dashboard?.RefreshLicenseUi();
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Uses the same lookup as OnDrop, so the copy cursor appears only when a license-named
            // file is being dragged.
            e.Effects = FindDroppedLicense(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            var license = FindDroppedLicense(e);
            // Without a license file the drop is left unhandled and nothing changes.
            if (license == null)
            {
                return;
            }
            e.Handled = true;

            if (!ServicesReady())
            {
                return;
            }
            try
            {
                // ServicesReady returned true, so Composition is not null here.
                var state = Composition!.ReloadLicense(license);
                // An invalid license still returns a state; the window falls back to Free, the
                // problem text is shown, and LicenseChanged has already updated the chrome.
                SetStatus(state.IsValid
                    ? $"License loaded from {Path.GetFileName(license)}: {state.EffectiveTier} tier."
                    : "License not accepted — running as Free. " + state.Problem);
            }
            catch (Exception ex)
            {
                // Catches exceptions such as a failed copy or a Load that throws.
                ShowError("Loading the dropped license failed", ex);
            }
        }

        private static string? FindDroppedLicense(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return null;
            // Only the first file with a license name is used; other dropped files are ignored.
            return files.FirstOrDefault(f => LicenseDiscovery.IsLicenseFileName(Path.GetFileName(f)));
        }

        /// <summary>
        /// Uses 1024-based steps: 1536 gives "1.5 KB" and 5,242,880 gives "5.00 MB"; a negative
        /// count falls into the first branch, so -5 gives "-5 B".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.00} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
        }
    }
}
