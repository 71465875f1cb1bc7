/*
 * Checks that the hosts file path and WireGuard client detection follow the SystemRoot and
 * ProgramFiles variables by pointing them at a fresh temp folder. Each instance keeps the original
 * values, and Dispose restores them and deletes the folder. The "ProcessEnvironment" collection
 * keeps these tests from running alongside other classes that change process variables.
 */
using SelveFen.Platform.Windows;

namespace SelveFen.Tests;

/// <summary>WindowsPaths and WireGuardClientDetector read %SystemRoot% and %ProgramFiles%.</summary>
[Collection("ProcessEnvironment")]
public sealed class PlatformPathTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf-paths-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
    private readonly string? _programFiles = Environment.GetEnvironmentVariable("ProgramFiles");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SystemRoot", _systemRoot);
        Environment.SetEnvironmentVariable("ProgramFiles", _programFiles);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void HostsFile_LiesUnderSystemRoot()
    {
        Environment.SetEnvironmentVariable("SystemRoot", _root);

        Assert.Equal(Path.Combine(_root, "System32", "drivers", "etc", "hosts"), WindowsPaths.HostsFile);
    }

    [Fact]
    public void WireGuardDetector_FindsTheClientOnlyWhereItIsInstalled()
    {
        Environment.SetEnvironmentVariable("ProgramFiles", _root);
        // The detector is created before the executable exists and is asked twice, so it must look
        // on each Detect call. An empty file is enough to count as installed.
        var detector = new WireGuardClientDetector();
        Assert.False(detector.Detect().IsInstalled);

        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "WireGuard")).FullName, "wireguard.exe");
        File.WriteAllText(exe, "");
        var presence = detector.Detect();

        Assert.True(presence.IsInstalled);
        Assert.Equal(exe, presence.ExecutablePath);
    }
}
