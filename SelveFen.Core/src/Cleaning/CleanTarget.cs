/*
 * Pairs a folder with a kind; the Installer kind limits Preview to old top-level installer files.
 */
namespace SelveFen.Core.Cleaning;

public sealed record CleanTarget(string Path, CleanTargetKind Kind);
