/*
 * Classifies scan findings by what triggered them and ranks their severity as medium or high.
 * ScanFinding is what ScanEngine reports for one file: the first rule that hit it.
 */
namespace SelveFen.Core.Scan;

public enum ScanFindingKind
{
    KnownBadFile,
    DoubleExtension,
    SmallUnsignedExecutable,
    RansomwareNoteContent,
    EncodedCommandContent,
    OtherContentPattern,
    UnrecognizedFinding,
}

public enum ScanSeverity { Medium, High }

/// <summary>
/// One flagged file. <see cref="Threat"/> and <see cref="Reason"/> go unchanged into the
/// quarantine record; <see cref="Reason"/> is a plain sentence saying what matched.
/// </summary>
public sealed record ScanFinding(
    string File,
    string Threat,
    string Reason,
    ScanSeverity Severity,
    ScanFindingKind Kind);
