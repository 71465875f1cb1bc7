/*
 * Drives the VPN screen. It fills the step list from the composed VPN service, sends each button
 * click to that service and reports the outcome through the hosting shell. Generating keys stores
 * them in a field that saving a config needs, so keys must come first. The synchronous handlers
 * check the shell first and catch licensing errors apart from other errors. The firewall and DNS
 * actions run through one async helper that disables every VPN button until the action ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelveFen.Core.Vpn;
using SelveFen.Core.Licensing;

namespace SelveFen.App.Views;

public partial class VpnView : UserControl
{
    /// <summary>
    /// Host window that supplies the composed services, the readiness check and the status and
    /// error output that every handler uses.
    /// </summary>
    private readonly IAppShell _shell;
    /// <summary>
    /// Null until keys are generated. Each later generation replaces it, and saving a config always
    /// uses the latest set, including its private key.
    /// </summary>
    private VpnKeyMaterial? _vpnKeys;

    public VpnView(IAppShell shell)
    {
        _shell = shell;
        // InitializeComponent creates VpnStepsList, so it has to run before PopulateSteps fills
        // the list.
        InitializeComponent();
        PopulateSteps();
    }

    /// <summary>
    /// A new array is built on each read. It lists all eight buttons, so the async helper locks the
    /// whole screen and not just the button that was clicked.
    /// </summary>
    private Button[] VpnButtons => new[]
    {
        GenerateKeysButton, SaveVpnConfigButton, SaveVpnScriptButton,
        DetectWireGuardButton, KillSwitchOnButton, KillSwitchOffButton,
        PinDnsButton, ResetDnsButton
    };

    private void SetVpnButtons(bool enabled)
    {
        foreach (var button in VpnButtons)
        {
            button.IsEnabled = enabled;
        }
    }

    // ------------------------------------------------------------------
    // Steps
    // ------------------------------------------------------------------

    private void PopulateSteps()
    {
        // Without a composition there are no steps to show. A list that already has items is left
        // alone, so a repeated call adds no duplicates.
        if (_shell.Composition is null || VpnStepsList.Items.Count > 0)
        {
            return;
        }

        foreach (var step in _shell.Composition.Vpn.Steps)
        {
            VpnStepsList.Items.Add(step);
        }
    }

    // ------------------------------------------------------------------
    // Build my VPN
    // ------------------------------------------------------------------

    private void GenerateKeysClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        try
        {
            // Keys are generated on this PC — the private half never leaves it.
            _vpnKeys = _shell.Composition!.Vpn.GenerateKeys();
            VpnPublicKeyBox.Text = _vpnKeys.PublicKeyBase64;
            // A preshared key that the user typed, or kept from an earlier run, is not
            // overwritten. Only an empty or whitespace box takes the new key.
            if (string.IsNullOrWhiteSpace(VpnPresharedKeyBox.Text))
            {
                VpnPresharedKeyBox.Text = _vpnKeys.PresharedKeyBase64;
            }
            _shell.SetStatus("Your WireGuard keys were generated on this PC. Your private key exists only in the config you save — keep that file private.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Generating keys failed", ex);
        }
    }

    private void SaveVpnConfigClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        // The config embeds the private key from _vpnKeys, so there is nothing to write until keys
        // exist.
        if (_vpnKeys is null)
        {
            _shell.SetStatus("Generate your keys first — the config is written around them.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save the WireGuard config for the official WireGuard app",
            Filter = "WireGuard config (*.conf)|*.conf",
            FileName = "selvefen.conf"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Blank boxes become null and filled boxes are trimmed. The address, DNS servers, MTU,
            // routes for all IPv4 and IPv6 traffic, and keepalive are fixed values.
            var profile = new VpnProfile(
                ClientPrivateKeyBase64: _vpnKeys.PrivateKeyBase64,
                ServerPublicKeyBase64: NullIfBlank(VpnServerPublicKeyBox.Text),
                PresharedKeyBase64: NullIfBlank(VpnPresharedKeyBox.Text),
                ServerEndpoint: NullIfBlank(VpnEndpointBox.Text),
                ClientAddress: "10.13.13.2/32",
                DnsServers: "1.1.1.1, 9.9.9.9",
                Mtu: 1420,
                AllowedIps: "0.0.0.0/0, ::/0",
                PersistentKeepaliveSeconds: 25);

            var config = _shell.Composition!.Vpn.BuildClientConfig(profile);
            // WriteAllText replaces any existing file at the chosen path.
            File.WriteAllText(dialog.FileName, config);
            // The file is written either way. IsComplete only chooses which status message
            // follows.
            _shell.SetStatus(profile.IsComplete
                ? "Config saved to " + dialog.FileName + ". Import it into the official WireGuard app to run the tunnel."
                : "Config saved to " + dialog.FileName + " — with placeholders where the server's public key and address go. Fill those in the wizard and save again before importing.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Saving the config failed", ex);
        }
    }

    private void SaveVpnScriptClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save the server setup script (run it as root on your VPS)",
            Filter = "Shell script (*.sh)|*.sh",
            FileName = "deploy-wireguard-server.sh"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The script does not depend on generated keys, so this save works before any keys
            // exist.
            File.WriteAllText(dialog.FileName, _shell.Composition!.Vpn.BuildServerDeployScript());
            _shell.SetStatus("Server setup script saved to " + dialog.FileName + ". Copy it to your Debian/Ubuntu VPS and run it as root; it prints the server keys the wizard asks for.");
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Saving the server setup script failed", ex);
        }
    }

    // ------------------------------------------------------------------
    // Connect and protect
    // ------------------------------------------------------------------

    private void DetectWireGuardClicked(object sender, RoutedEventArgs e)
    {
        if (!_shell.ServicesReady())
        {
            return;
        }

        try
        {
            var presence = _shell.Composition!.Vpn.DetectWireGuardClient();
            WireGuardPresenceText.Text = presence.IsInstalled
                ? "Official WireGuard app: found at " + presence.ExecutablePath
                : "Official WireGuard app: NOT installed — get it free from wireguard.com, then import your saved config.";
            _shell.SetStatus(WireGuardPresenceText.Text);
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            _shell.ShowError("Checking for the WireGuard app failed", ex);
        }
    }

    private void KillSwitchOnClicked(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded because RunVpnActionAsync reports its own errors. Passing
        // CancellationToken.None means a started action runs to its end.
        _ = RunVpnActionAsync("kill switch", () => _shell.Composition!.Vpn.EnableKillSwitchAsync(CancellationToken.None),
            "Kill switch ON: Windows Firewall now blocks all outbound traffic except WireGuard itself.");
    }

    private void KillSwitchOffClicked(object sender, RoutedEventArgs e)
    {
        _ = RunVpnActionAsync("kill switch", () => _shell.Composition!.Vpn.DisableKillSwitchAsync(CancellationToken.None),
            "Kill switch OFF: the firewall rules were removed.");
    }

    private void PinDnsClicked(object sender, RoutedEventArgs e)
    {
        _ = RunVpnActionAsync("DNS pinning", () => _shell.Composition!.Vpn.PinDnsAsync(CancellationToken.None),
            "DNS pinned to 1.1.1.1 / 9.9.9.9 on the first network adapter.");
    }

    private void ResetDnsClicked(object sender, RoutedEventArgs e)
    {
        _ = RunVpnActionAsync("DNS reset", () => _shell.Composition!.Vpn.ResetDnsAsync(CancellationToken.None),
            "DNS reset to automatic (DHCP).");
    }

    /// <summary>
    /// Disables every VPN button, awaits the action, and re-enables the buttons in finally even
    /// when the action fails. Started from a WPF click on the UI thread, the await resumes there,
    /// so the status and button updates happen on the thread that owns the controls.
    /// </summary>
    private async Task RunVpnActionAsync(string name, Func<Task> action, string successMessage)
    {
        SetVpnButtons(false);
        try
        {
            await action();
            _shell.SetStatus(successMessage);
        }
        catch (FeatureNotLicensedException ex)
        {
            _shell.ShowLockMessage(ex);
        }
        catch (Exception ex)
        {
            // Unlike the synchronous handlers, a failure goes to the status line, for example "VPN
            // DNS reset failed: " followed by the exception message.
            _shell.SetStatus("VPN " + name + " failed: " + ex.Message);
        }
        finally
        {
            SetVpnButtons(true);
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input and the trimmed text otherwise: "
    /// host:51820 " gives "host:51820", and "   " gives null.
    /// </summary>
    private static string? NullIfBlank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
