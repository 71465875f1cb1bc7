/*
 * Classifies scan findings by what triggered them and ranks their severity as medium or high.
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
