namespace SelveFen.Core.Vpn;

/// <summary>
/// The user-owned WireGuard transport is the official WireGuard client. SelveFen
/// hands it a self-hosted config; it never owns a shared VPN relay.
/// </summary>
public sealed record WireGuardClientPresence(bool IsInstalled, string? ExecutablePath);
