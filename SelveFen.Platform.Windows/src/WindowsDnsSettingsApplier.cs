/*
 * Pins and resets the DNS servers of the first network adapter that is up and not loopback,
 * through netsh: the first server is set as the static primary, each further one is added at the
 * next index, and reset hands the adapter back to DHCP. A refused command throws with netsh's own
 * words.
 */
using System.Net.NetworkInformation;
using SelveFen.Core.Vpn;

namespace SelveFen.Platform.Windows;

public sealed class WindowsDnsSettingsApplier : IDnsSettingsApplier
{
    public async Task PinAsync(IReadOnlyList<string> dnsServers, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dnsServers);
        var adapter = ActiveAdapterName();
        await NetshAsync($"interface ipv4 set dnsservers name=\"{adapter}\" source=static address={dnsServers[0]} register=primary", ct)
            .ConfigureAwait(false);
        for (var i = 1; i < dnsServers.Count; i++)
        {
            await NetshAsync($"interface ipv4 add dnsservers name=\"{adapter}\" address={dnsServers[i]} index={i + 1}", ct)
                .ConfigureAwait(false);
        }
    }

    public Task ResetAsync(CancellationToken ct = default)
        => NetshAsync($"interface ipv4 set dnsservers name=\"{ActiveAdapterName()}\" source=dhcp", ct);

    private static string ActiveAdapterName()
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
            n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        return adapter?.Name ?? throw new InvalidOperationException("No network adapter is up.");
    }

    private static async Task NetshAsync(string arguments, CancellationToken ct)
    {
        var run = await ProcessRunner.RunAsync("netsh.exe", arguments, ct).ConfigureAwait(false);
        if (run.ExitCode != 0) throw new InvalidOperationException(run.Output.Trim());
    }
}
