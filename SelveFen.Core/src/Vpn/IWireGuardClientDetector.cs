/*
 * Contract that reports whether the WireGuard client is installed.
 */
namespace SelveFen.Core.Vpn;

/// <summary>
/// Detects the installed WireGuard client.
/// </summary>
public interface IWireGuardClientDetector
{
    WireGuardClientPresence Detect();
}
