using SelveFen.Core.Vpn;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Finds the official WireGuard client at %ProgramFiles%\WireGuard\wireguard.exe, reading the
/// ProgramFiles variable (C:\Program Files when it is unset).
/// </summary>
public sealed class WireGuardClientDetector : IWireGuardClientDetector
{
    public WireGuardClientPresence Detect()
    {
        var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        if (string.IsNullOrEmpty(programFiles)) programFiles = @"C:\Program Files";
        var exe = Path.Combine(programFiles, "WireGuard", "wireguard.exe");
        return File.Exists(exe) ? new WireGuardClientPresence(true, exe) : new WireGuardClientPresence(false, null);
    }
}
