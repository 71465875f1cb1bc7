/*
 * Renders a VpnProfile into WireGuard's INI-style client format: two comment lines, an Interface
 * section from the client fields, then a Peer section for the server. A blank or whitespace server
 * key or endpoint is replaced by the placeholder constants, so an endpoint of "  " becomes
 * "Endpoint = REPLACE_SERVER_IP:51820".
 */
using System.Text;

namespace SelveFen.Core.Vpn;

/// <summary>
/// Builds a standard WireGuard client <c>.conf</c>. Placeholders are used when a
/// field is not yet known, so the config is always structurally valid and the
/// user can see exactly which pieces they still need (after self-hosting a server).
/// </summary>
public static class WireGuardConfigWriter
{
    public const string ServerPublicKeyPlaceholder = "REPLACE_WITH_SERVER_PUBLIC_KEY";
    public const string ServerEndpointPlaceholder = "REPLACE_SERVER_IP:51820";

    public static string BuildClientConfig(VpnProfile profile)
    {
        // A null profile throws here, before any text is built.
        ArgumentNullException.ThrowIfNull(profile);

        // Only these two fields are trimmed; the private key, address, DNS, allowed IPs and
        // preshared key are written exactly as given.
        var serverPubKey = string.IsNullOrWhiteSpace(profile.ServerPublicKeyBase64)
            ? ServerPublicKeyPlaceholder
            : profile.ServerPublicKeyBase64!.Trim();

        var endpoint = string.IsNullOrWhiteSpace(profile.ServerEndpoint)
            ? ServerEndpointPlaceholder
            : profile.ServerEndpoint!.Trim();

        var sb = new StringBuilder();
        // Every line ends in CRLF, unlike the server script, which uses LF only.
        void Line(string text) => sb.Append(text).Append("\r\n");

        Line("# SelveFen - self-hosted WireGuard profile (generated locally)");
        Line("# Encryption: Curve25519 (X25519) + ChaCha20-Poly1305 - WireGuard's own");

        Line("[Interface]");
        Line("PrivateKey = " + profile.ClientPrivateKeyBase64);
        Line("Address = " + profile.ClientAddress);
        Line("DNS = " + profile.DnsServers);
        Line($"MTU = {profile.Mtu}");
        Line("");
        Line("[Peer]");
        Line("PublicKey = " + serverPubKey);
        // A blank preshared key drops the line entirely rather than writing a placeholder.
        if (!string.IsNullOrWhiteSpace(profile.PresharedKeyBase64)) Line("PresharedKey = " + profile.PresharedKeyBase64);
        Line("Endpoint = " + endpoint);
        Line("AllowedIPs = " + profile.AllowedIps);
        Line($"PersistentKeepalive = {profile.PersistentKeepaliveSeconds}");

        return sb.ToString();
    }
}
