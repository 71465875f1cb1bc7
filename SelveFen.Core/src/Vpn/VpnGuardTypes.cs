/*
 * Contracts for the VPN kill switch. Firewall rules are enabled from full rule specs but disabled
 * by rule name alone. DNS servers are pinned to a given list or reset.
 */
namespace SelveFen.Core.Vpn;

/// <summary>Applies and removes kill-switch firewall rules.</summary>
public interface IFirewallRuleApplier
{
    Task EnableKillSwitchAsync(IReadOnlyList<FirewallRuleSpec> rules, CancellationToken ct = default);

    Task DisableKillSwitchAsync(IReadOnlyList<string> ruleNames, CancellationToken ct = default);
}

/// <summary>Pins and resets DNS servers.</summary>
public interface IDnsSettingsApplier
{
    Task PinAsync(IReadOnlyList<string> dnsServers, CancellationToken ct = default);

    Task ResetAsync(CancellationToken ct = default);
}
