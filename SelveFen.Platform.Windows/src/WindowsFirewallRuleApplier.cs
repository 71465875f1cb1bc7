/*
 * Turns the VPN kill switch on and off through netsh's Windows Firewall commands. Each
 * FirewallRuleSpec becomes one "advfirewall firewall add rule"; turning off deletes every rule by
 * name, and a rule that is already gone is no error. Any other refusal, such as netsh's elevation
 * message when not run as administrator, throws with netsh's own words.
 */
using SelveFen.Core.Vpn;

namespace SelveFen.Platform.Windows;

public sealed class WindowsFirewallRuleApplier : IFirewallRuleApplier
{
    private const string NoSuchRule = "No rules match the specified criteria.";

    public async Task EnableKillSwitchAsync(IReadOnlyList<FirewallRuleSpec> rules, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rules);
        foreach (var rule in rules)
        {
            var run = await ProcessRunner.RunAsync("netsh.exe", AddRuleArguments(rule), ct).ConfigureAwait(false);
            ThrowIfRefused(run);
        }
    }

    public async Task DisableKillSwitchAsync(IReadOnlyList<string> ruleNames, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ruleNames);
        foreach (var name in ruleNames)
        {
            var run = await ProcessRunner
                .RunAsync("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"", ct)
                .ConfigureAwait(false);
            if (!run.Output.Contains(NoSuchRule, StringComparison.OrdinalIgnoreCase))
            {
                ThrowIfRefused(run);
            }
        }
    }

    private static string AddRuleArguments(FirewallRuleSpec rule)
    {
        var dir = rule.Direction switch
        {
            "Inbound" => "in",
            "Outbound" => "out",
            _ => throw new ArgumentException($"Unknown firewall direction '{rule.Direction}'.", nameof(rule)),
        };
        var arguments = $"advfirewall firewall add rule name=\"{rule.Name}\" dir={dir} " +
            $"action={rule.Action.ToLowerInvariant()} protocol={rule.Protocol.ToLowerInvariant()}";
        if (rule.RemoteAddress is not null) arguments += " remoteip=" + rule.RemoteAddress.ToLowerInvariant();
        if (rule.RemotePort is { } port) arguments += " remoteport=" + port;
        return arguments;
    }

    private static void ThrowIfRefused(ProcessOutput run)
    {
        if (run.ExitCode != 0) throw new InvalidOperationException(run.Output.Trim());
    }
}
