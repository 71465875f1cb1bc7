/*
 * Turns a scan finding into a title and a plain-language paragraph for the Protection screen. Each
 * kind has its own text with the finding's reason worked in; UnrecognizedFinding, and any kind
 * without its own text, gets the general one.
 */
namespace SelveFen.Core.Scan;

/// <summary>What the Protection screen shows beside a finding.</summary>
public sealed record ScanFindingExplanation(string Title, string FullText);

/// <summary>
/// Holds no state, so Explain can be called from any thread and gives the same explanation for
/// equal findings.
/// </summary>
public static class ScanFindingExplainer
{
    /// <summary>
    /// Builds the explanation from the finding's Kind and Reason alone. The title is a fixed string
    /// per kind. The full text is the reason, a space, then that kind's fixed advice.
    /// </summary>
    public static ScanFindingExplanation Explain(ScanFinding finding)
    {
        // A null finding throws ArgumentNullException here, before Kind or Reason is read.
        ArgumentNullException.ThrowIfNull(finding);
        // Read once, then placed at the front of whichever text the switch picks. For example, a
        // SmallUnsignedExecutable finding with reason "Not signed." gets the text "Not signed.
        // Publishers usually sign…".
        var reason = finding.Reason;

        // Each named kind has its own arm, and the discard arm takes every other value, including
        // enum values no arm names, so the switch always returns an explanation and never throws
        // for an unmatched kind. Adding a kind without adding an arm leaves it on the general
        // text.
        return finding.Kind switch
        {
            ScanFindingKind.KnownBadFile => new(
                "Known malicious file",
                $"{reason} The file is byte-for-byte identical to a file already catalogued as " +
                "harmful, so there is little doubt about it. Quarantine it: the quarantine keeps it " +
                "encrypted, where it cannot run."),
            ScanFindingKind.DoubleExtension => new(
                "Program disguised as a document",
                $"{reason} Windows hides known extensions by default, so the name looks like a " +
                "document, picture or video, but opening it runs a program. Genuine files are " +
                "almost never named this way; quarantine it unless you made it yourself."),
            ScanFindingKind.SmallUnsignedExecutable => new(
                "Small program without a valid signature",
                $"{reason} Publishers usually sign their installers and tools, and small unsigned " +
                "programs are a common way for malware to arrive. It may still be a harmless " +
                "home-made tool; if you do not know where it came from, quarantine it."),
            ScanFindingKind.RansomwareNoteContent => new(
                "Possible ransom note",
                $"{reason} Ransomware leaves notes like this after encrypting files. If you did not " +
                "expect it, check that your documents still open, and disconnect from the network " +
                "and from backup drives first. The note itself is only text; quarantining it moves " +
                "it out of the way."),
            ScanFindingKind.EncodedCommandContent => new(
                "Hidden PowerShell command",
                $"{reason} Encoding a command hides what a script really does, and malware often " +
                "starts PowerShell this way. Administrators use it too, so consider where the file " +
                "came from; if you do not know, quarantine it."),
            ScanFindingKind.OtherContentPattern => new(
                "Suspicious content",
                $"{reason} The file contains text from the signature list. That alone does not " +
                "prove it is harmful; if you do not recognise the file, quarantine it."),
            _ => new(
                "Suspicious file",
                $"{reason} The scanner flagged this file but has no specific explanation for this " +
                "kind of finding. If you do not recognise the file, quarantine it; the quarantine " +
                "keeps it encrypted, where it cannot run."),
        };
    }
}
