/*
 * Tests the VPN wizard through doubles of its appliers: key generation (checked against X25519 and
 * the RFC 7748 vectors), the client config with and without server fields, the server script, the
 * kill switch's rule names, DNS pinning, and the Total-tier gate.
 */
using SelveFen.Core.Crypto;
using SelveFen.Core.Licensing;
using SelveFen.Core.Vpn;

namespace SelveFen.Tests;

public sealed class VpnTests
{
    /// <summary>
    /// One object stands in for the firewall, DNS and client-detection appliers, so all their calls
    /// land in one ordered list.
    /// </summary>
    private sealed class Recorder : IFirewallRuleApplier, IDnsSettingsApplier, IWireGuardClientDetector
    {
        public List<string> Calls { get; } = new();

        public Task EnableKillSwitchAsync(IReadOnlyList<FirewallRuleSpec> rules, CancellationToken ct = default) =>
            Record("enable: " + string.Join(" | ", rules.Select(r => r.Name)));

        public Task DisableKillSwitchAsync(IReadOnlyList<string> ruleNames, CancellationToken ct = default) =>
            Record("disable: " + string.Join(" | ", ruleNames));

        public Task PinAsync(IReadOnlyList<string> dnsServers, CancellationToken ct = default) =>
            Record("pin: " + string.Join(" | ", dnsServers));

        public Task ResetAsync(CancellationToken ct = default) => Record("reset");

        public WireGuardClientPresence Detect() => new(true, "wireguard.exe");

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Total is the default tier; passing Pro exercises the licence gate.
    /// </summary>
    private static VpnWizardService Wizard(Recorder r, LicenseTier tier = LicenseTier.Total) => new(r, r, r, new FeatureGate(tier));

    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    [Fact]
    public void GenerateKeys_GivesBase64KeysWhosePublicKeyIsThePrivateTimesTheBasePoint()
    {
        var wizard = Wizard(new Recorder());
        var keys = wizard.GenerateKeys();
        // The X25519 base point is u = 9, stored as 32 little-endian bytes.
        var basePoint = new byte[32];
        basePoint[0] = 9;

        foreach (var key in new[] { keys.PrivateKeyBase64, keys.PublicKeyBase64, keys.PresharedKeyBase64 })
        {
            // 32 bytes in Base64 is 11 groups of 4 characters, which is 44 with one '=' of
            // padding.
            Assert.Equal(44, key.Length);
            Assert.Equal(32, Convert.FromBase64String(key).Length);
        }
        // The public key must equal the private key multiplied by the base point, so the two keys
        // belong together.
        Assert.Equal(keys.PublicKeyBase64, Convert.ToBase64String(X25519.ScalarMult(Convert.FromBase64String(keys.PrivateKeyBase64), basePoint)));
        // A second call must draw a new random private key.
        Assert.NotEqual(keys.PrivateKeyBase64, wizard.GenerateKeys().PrivateKeyBase64);
    }

    [Fact]
    public void X25519_MatchesRfc7748Vectors()
    {
        var basePoint = new byte[32];
        basePoint[0] = 9;
        var alicePrivate = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        var bobPublic = Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f");

        // The first vector derives Alice's public key from the base point. The second derives the
        // shared secret from Alice's private key and Bob's public key.
        Assert.Equal(Hex("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), X25519.ScalarMult(alicePrivate, basePoint));
        Assert.Equal(Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742"), X25519.ScalarMult(alicePrivate, bobPublic));
    }

    [Theory]
    [InlineData(null, "  ", null)]
    [InlineData(" SERVERPUB= ", "203.0.113.10:51820", "PSK=")]
    public void ClientConfig_UsesPlaceholdersOnlyForMissingServerFields(string? serverKey, string? endpoint, string? psk)
    {
        var config = Wizard(new Recorder()).BuildClientConfig(new VpnProfile("CLIENTPRIV=", serverKey, psk, endpoint));
        var complete = serverKey is not null;

        // The client config uses CRLF line endings and gets the default /32 client address.
        Assert.Contains("[Interface]\r\nPrivateKey = CLIENTPRIV=\r\nAddress = 10.13.13.2/32\r\n", config);
        // Routes all IPv4 and IPv6 traffic through the tunnel.
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0\r\n", config);
        Assert.Contains(complete ? "PublicKey = SERVERPUB=\r\n" : "PublicKey = " + WireGuardConfigWriter.ServerPublicKeyPlaceholder + "\r\n", config);
        Assert.Contains(complete ? "Endpoint = 203.0.113.10:51820\r\n" : "Endpoint = " + WireGuardConfigWriter.ServerEndpointPlaceholder + "\r\n", config);
        // The preshared key line appears only when a PSK was supplied.
        Assert.Equal(complete, config.Contains("PresharedKey = PSK=\r\n"));
        // No "REPLACE_" text may remain in a complete config, and some must remain in an
        // incomplete one.
        Assert.Equal(complete, !config.Contains("REPLACE_"));
    }

    [Fact]
    public void ServerScript_IsABashScriptWithUnixLineEnds()
    {
        var script = Wizard(new Recorder()).BuildServerDeployScript();

        Assert.StartsWith("#!/usr/bin/env bash\n", script);
        // No carriage returns appear, since bash would treat a trailing \r as part of each
        // command.
        Assert.DoesNotContain('\r', script);
        Assert.Contains("ListenPort = 51820", script);
        // The server-side peer must allow exactly the address the client config uses, taken from
        // VpnProfile's default.
        Assert.Contains("[Peer]\nPublicKey = $CLIENT_PUB\nPresharedKey = $PSK\nAllowedIPs = " + new VpnProfile("k").ClientAddress + "\n", script);
    }

    [Fact]
    public async Task KillSwitchAndDns_HandTheAppliersThePlan()
    {
        var recorder = new Recorder();
        var wizard = Wizard(recorder);

        await wizard.EnableKillSwitchAsync();
        await wizard.DisableKillSwitchAsync();
        await wizard.PinDnsAsync();
        await wizard.ResetDnsAsync();

        var names = KillSwitchPlan.BlockRuleName + " | " + KillSwitchPlan.AllowRuleName;
        // Disable receives the same two rule names that enable created, in the same order, so it
        // removes what was added.
        Assert.Equal(new[] { "enable: " + names, "disable: " + names, "pin: 1.1.1.1 | 9.9.9.9", "reset" }, recorder.Calls);
        // Rules come block first, then allow, so index 1 is the outbound UDP allow on the server's
        // port 51820.
        var allow = KillSwitchPlan.EnableRules()[1];
        Assert.Equal(("Outbound", "Allow", "UDP", (int?)51820), (allow.Direction, allow.Action, allow.Protocol, allow.RemotePort));
    }

    [Fact]
    public async Task ProGate_RefusesEveryWizardStep()
    {
        var recorder = new Recorder();
        var wizard = Wizard(recorder, LicenseTier.Pro);

        Assert.Throws<FeatureNotLicensedException>(() => wizard.GenerateKeys());
        Assert.Throws<FeatureNotLicensedException>(() => wizard.BuildClientConfig(new VpnProfile("k")));
        Assert.Throws<FeatureNotLicensedException>(() => wizard.BuildServerDeployScript());
        Assert.Throws<FeatureNotLicensedException>(() => wizard.DetectWireGuardClient());
        await Assert.ThrowsAsync<FeatureNotLicensedException>(() => wizard.EnableKillSwitchAsync());
        await Assert.ThrowsAsync<FeatureNotLicensedException>(() => wizard.PinDnsAsync());
        // An empty list shows the gate refuses before any applier is reached.
        Assert.Empty(recorder.Calls);
    }
}
