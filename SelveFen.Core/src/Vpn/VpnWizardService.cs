/*
 * Gives the setup UI one entry point: every public operation first asks the optional license gate
 * about the VpnWizard feature. It then hands off either to a static builder (key material, client
 * config, server script) or to an injected applier for firewall, DNS or client detection. The
 * service keeps no state of its own beyond these collaborators, so its methods can run in any
 * order and any number of times. The step texts and default resolver list are rebuilt as new
 * arrays on each read. Enabling and disabling the kill switch both draw on KillSwitchPlan, so
 * disable targets exactly the rule names that enable creates.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Vpn;

public sealed class VpnWizardService
{
    /// <summary>
    /// The kill switch always receives the plan built with EnableRules' default port 51820, since
    /// the service never passes a port of its own.
    /// </summary>
    private readonly IFirewallRuleApplier _firewall;
    /// <summary>
    /// PinDnsAsync always hands it the DefaultDnsServers pair; the resolver string in VpnProfile's
    /// default is a separate literal, so changing one does not change the other.
    /// </summary>
    private readonly IDnsSettingsApplier _dns;
    private readonly IWireGuardClientDetector _wireGuardClient;
    /// <summary>
    /// Every public method checks this through ?., so a null gate skips the check entirely; when a
    /// gate is set, Require runs before the delegated call.
    /// </summary>
    private readonly FeatureGate? _gate; // null = no license gating

    /// <summary>
    /// Only the gate may be omitted; the three appliers are mandatory and checked below, so later
    /// calls dereference them without null tests.
    /// </summary>
    public VpnWizardService(
        IFirewallRuleApplier firewall,
        IDnsSettingsApplier dns,
        IWireGuardClientDetector wireGuardClient,
        FeatureGate? gate = null)
    {
        _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        _dns = dns ?? throw new ArgumentNullException(nameof(dns));
        _wireGuardClient = wireGuardClient ?? throw new ArgumentNullException(nameof(wireGuardClient));
        _gate = gate;
    }

    /// <summary>Trusted resolvers the wizard pins.</summary>
    public static IReadOnlyList<string> DefaultDnsServers => new[] { "1.1.1.1", "9.9.9.9" };

    /// <summary>Clear, ordered steps the UI shows the user.</summary>
    public IReadOnlyList<string> Steps => new[]
    {
        "1. Get a server. Rent a small VPS (about $5/mo from any host) running Debian or Ubuntu. There is no SelveFen server — the VPN server is yours, which is why nobody, including us, can log your traffic.",
        "2. Generate your keys below, then save the server setup script and run it on that VPS as root with your public key after it (bash deploy-wireguard-server.sh YOUR_PUBLIC_KEY). It installs WireGuard, creates the server's keys, adds this PC as its peer, starts the tunnel service, and prints the server's public key and a preshared key.",
        "3. Paste the server's public key and its address (IP:port) into the wizard. SelveFen generates YOUR keypair on this PC — your private key never leaves this machine — and writes a WireGuard config file.",
        "4. Import that config file into the official WireGuard app (free from wireguard.com) and switch the tunnel on there. The official app runs the tunnel; SelveFen only wrote its config.",
        "5. Optional safety: turn on the kill switch (Windows Firewall blocks all outbound traffic except WireGuard itself, so if the tunnel drops nothing leaks) and pin DNS to 1.1.1.1 / 9.9.9.9. Both need administrator rights."
    };

    /// <summary>Step 3: generate this device's WireGuard keypair and a preshared key.</summary>
    public VpnKeyMaterial GenerateKeys() { _gate?.Require(Feature.VpnWizard); return VpnKeyMaterial.Create(); }

    /// <summary>Step 3: build the client .conf from a profile.</summary>
    public string BuildClientConfig(VpnProfile profile) { _gate?.Require(Feature.VpnWizard); return WireGuardConfigWriter.BuildClientConfig(profile); }

    /// <summary>Step 2: the script the user runs on their own sovereign server.</summary>
    public string BuildServerDeployScript() { _gate?.Require(Feature.VpnWizard); return WireGuardServerDeployScript.Build(); }

    /// <summary>Hand-off to the official WireGuard client.</summary>
    public WireGuardClientPresence DetectWireGuardClient() { _gate?.Require(Feature.VpnWizard); return _wireGuardClient.Detect(); }

    /// <summary>Kill switch ON — needs elevation (UAC).</summary>
    public Task EnableKillSwitchAsync(CancellationToken ct = default) { _gate?.Require(Feature.VpnWizard); return _firewall.EnableKillSwitchAsync(KillSwitchPlan.EnableRules(), ct); }

    /// <summary>Remove the kill-switch rules — needs elevation (UAC).</summary>
    public Task DisableKillSwitchAsync(CancellationToken ct = default) { _gate?.Require(Feature.VpnWizard); return _firewall.DisableKillSwitchAsync(KillSwitchPlan.RuleNames, ct); }

    /// <summary>Pin DNS to trusted resolvers — needs elevation (UAC).</summary>
    public Task PinDnsAsync(CancellationToken ct = default) { _gate?.Require(Feature.VpnWizard); return _dns.PinAsync(DefaultDnsServers, ct); }

    /// <summary>Restore DHCP DNS — needs elevation (UAC).</summary>
    public Task ResetDnsAsync(CancellationToken ct = default) { _gate?.Require(Feature.VpnWizard); return _dns.ResetAsync(ct); }
}
