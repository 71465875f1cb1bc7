/*
 * Holds the plain data the wizard passes around. VpnProfile carries what WireGuardConfigWriter
 * renders into a client config, and its defaults fit the deploy script, which gives the server an
 * address in the same /24 and listens on UDP 51820. FirewallRuleSpec describes one Windows
 * Firewall rule as plain strings. KillSwitchPlan builds both the enable rule set and the name list
 * that the disable path uses for cleanup, from the same two constants.
 */
namespace SelveFen.Core.Vpn;

/// <summary>
/// Everything needed to talk to YOUR sovereign WireGuard server.
/// There is no shared SelveFen relay: the server is the user's own server.
/// </summary>
/// <param name="ClientPrivateKeyBase64">This device's private key (X25519). Generated on device, 
/// Never sent to the server — the server only receives this device's public key.</param>
/// <param name="ServerPublicKeyBase64">The sovereign server's WireGuard public key. 
/// Null while the user has not yet connected a server.</param>
public sealed record VpnProfile(
    string ClientPrivateKeyBase64,
    string? ServerPublicKeyBase64 = null,
    string? PresharedKeyBase64 = null,
    string? ServerEndpoint = null,               // e.g. 203.0.113.10:51820
    string ClientAddress = "10.13.13.2/32",      // this device's address inside the WireGuard /24
    string DnsServers = "1.1.1.1, 9.9.9.9",      // pinned resolver(s) once connected
    int Mtu = 1420,
    string AllowedIps = "0.0.0.0/0, ::/0",       // route ALL traffic through the sovereign server
    int PersistentKeepaliveSeconds = 25)
{
    /// <summary>
    /// True only when both server key and endpoint hold non-whitespace text; the client and
    /// preshared keys are not checked. Whitespace-only counts as missing, the same test
    /// WireGuardConfigWriter uses, so a profile with IsComplete false always yields a config
    /// carrying at least one placeholder.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ServerPublicKeyBase64) &&
        !string.IsNullOrWhiteSpace(ServerEndpoint);
}

/// <summary>One Windows Firewall rule.</summary>
public sealed record FirewallRuleSpec(
    string Name,
    string Direction,   // "Inbound" | "Outbound"
    string Action,      // "Allow" | "Block"
    string Protocol,    // "Any" | "TCP" | "UDP"
    string? RemoteAddress = null,   // "Any" or an IP/CIDR
    int? RemotePort = null);

/// <summary>
/// The concrete rule set that forms the kill switch:
/// block ALL outbound traffic, then allow the WireGuard UDP port
/// so the tunnel itself can still come up.
/// </summary>
public static class KillSwitchPlan
{
    /// <summary>The rule that blocks all outbound traffic.</summary>
    public const string BlockRuleName = "SelveFen VPN Kill Switch";

    /// <summary>The rule that re-allows the WireGuard port.</summary>
    public const string AllowRuleName = "SelveFen VPN Allow WireGuard";

    /// <summary>The two rules, in add order: the block rule first, then the allow rule.</summary>
    public static IReadOnlyList<FirewallRuleSpec> EnableRules(int wireGuardPort = 51820) => new[]
    {
        new FirewallRuleSpec(BlockRuleName,
            Direction: "Outbound", Action: "Block", Protocol: "Any",
            RemoteAddress: "Any", RemotePort: null),
        new FirewallRuleSpec(AllowRuleName,
            Direction: "Outbound", Action: "Allow", Protocol: "UDP",
            RemoteAddress: null, RemotePort: wireGuardPort)
    };

    /// <summary>Every rule the kill switch owns, used by the cleanup path.</summary>
    public static IReadOnlyList<string> RuleNames => new[] { BlockRuleName, AllowRuleName };
}
