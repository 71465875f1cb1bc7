/*
 * Build takes no input and returns the same bash script every time. On the server the script takes
 * the client's public key as its argument, stops at the first failing command, installs packages,
 * and sets umask 077 so the key files it creates are owner-only. It then generates the server key
 * pair and a preshared key, writes wg0.conf with the client as its peer, turns on IPv4 forwarding,
 * starts wg-quick@wg0 and prints both keys for pasting into the wizard.
 * The heredoc delimiter is unquoted, so the shell substitutes $SRV_PRIV into the file; quoting it
 * would write the variable name literally.
 */
namespace SelveFen.Core.Vpn;

/// <summary>
/// The 1-click <b>sovereign WireGuard server</b> setup script the user runs on
/// THEIR OWN server (their own VPS or their own home server). It installs the
/// official WireGuard server, generates its keys and a preshared key, adds the
/// user's device (its public key, the script's argument) as the peer, listens on
/// UDP 51820, and prints the public key and preshared key — which the user pastes
/// into SelveFen.
///
/// There is no relay operated by SelveFen. The user's own server + the
/// user's own official WireGuard client = zero middlemen. No accounts, no
/// sign-up — just "copy this script to your server".
/// </summary>
public static class WireGuardServerDeployScript
{
    public static string Build()
    {
        // Normalizes to LF so bash never sees a carriage return inside commands or the shebang;
        // \r\n is replaced before lone \r so each CRLF becomes one \n, not two.
        return (
            "#!/usr/bin/env bash\n" +
            "# SelveFen 1-click personal WireGuard server. Run on a fresh Debian/Ubuntu VPS.\n" +
            "set -e\n" +
            "CLIENT_PUB=\"${1:?Usage: bash $0 <your public key from the SelveFen wizard>}\"\n" +
            "apt-get update && apt-get install -y wireguard qrencode iptables curl\n" +
            "umask 077\n" +
            "cd /etc/wireguard\n" +
            "wg genkey | tee server_private.key | wg pubkey > server_public.key\n" +
            "wg genpsk > psk.key\n" +
            "SRV_PRIV=$(cat server_private.key)\n" +
            "SRV_PUB=$(cat server_public.key)\n" +
            "PSK=$(cat psk.key)\n" +
            "cat > /etc/wireguard/wg0.conf <<EOF\n" +
            "[Interface]\n" +
            "Address = 10.13.13.1/24\n" +
            "ListenPort = 51820\n" +
            "PrivateKey = $SRV_PRIV\n" +
            "PostUp   = iptables -A FORWARD -i wg0 -j ACCEPT; iptables -t nat -A POSTROUTING -o eth0 -j MASQUERADE\n" +
            "PostDown = iptables -D FORWARD -i wg0 -j ACCEPT; iptables -t nat -D POSTROUTING -o eth0 -j MASQUERADE\n" +
            "[Peer]\n" +
            "PublicKey = $CLIENT_PUB\n" +
            "PresharedKey = $PSK\n" +
            "AllowedIPs = 10.13.13.2/32\n" +
            "EOF\n" +
            "echo \"net.ipv4.ip_forward=1\" > /etc/sysctl.d/99-barbwire.conf\n" +
            "sysctl -p /etc/sysctl.d/99-barbwire.conf\n" +
            "systemctl enable --now wg-quick@wg0\n" +
            "echo \"=== SelveFen VPN server ready ===\"\n" +
            "echo \"Server public key: $SRV_PUB\"\n" +
            "echo \"Preshared key:     $PSK\"\n" +
            "echo \"Add to your client [Peer]: PublicKey=$SRV_PUB  PresharedKey=$PSK\"\n"
        ).Replace("\r\n", "\n").Replace("\r", "\n");
    }
}
