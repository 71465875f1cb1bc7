/*
 * Holds the Defender facts the dashboards show and turns each into one plain-language line.
 */
namespace SelveFen.Core.Security;

public sealed record DefenderStatus(
    bool ServiceEnabled,
    bool AntivirusEnabled,
    bool RealTimeProtectionEnabled,
    string? SignatureVersion,
    DateTimeOffset? SignaturesLastUpdated);

public static class DefenderStatusSummary
{
    /// <summary>One line per fact, in the order the record declares them.</summary>
    public static IReadOnlyList<string> Lines(DefenderStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        return new[]
        {
            status.ServiceEnabled ? "Defender service: running." : "Defender service: not running.",
            status.AntivirusEnabled ? "Antivirus: on." : "Antivirus: off.",
            status.RealTimeProtectionEnabled ? "Real-time protection: on." : "Real-time protection: off — files are not checked as they are opened.",
            string.IsNullOrWhiteSpace(status.SignatureVersion)
                ? "Virus definitions: version unknown."
                : "Virus definitions: version " + status.SignatureVersion + ".",
            status.SignaturesLastUpdated is { } updated
                ? $"Definitions last updated: {updated.ToLocalTime():yyyy-MM-dd HH:mm}."
                : "Definitions last updated: unknown.",
        };
    }
}
