namespace SelveFen.Core.Ransom;

/// <summary>
/// A single ransomware-guard alert: what kind of signal tripped, in which folder,
/// a human-readable message and when it happened.
/// </summary>
public sealed record RansomwareAlert(
    RansomwareAlertKind Kind,
    string Folder,
    string Message,
    DateTimeOffset Time);

/// <summary>
/// Thresholds for the ransomware guard. Defaults are deliberately
/// high: this is a detection layer, so false positives are bad (a noisy app)
/// while false negatives are recoverable because we log an event and the user
/// has a chance to act before backups also encrypt.
/// </summary>
public sealed class RansomwareGuardOptions
{
    /// <summary>
    /// A folder drop of more than this percentage of its previous known count, in a
    /// single poll tick, is considered a wholesale-encrypt signal. 50% catches
    /// the obvious cases (full encrypt or full delete) while tolerating ordinary
    /// churn.
    /// </summary>
    public int DropPercent { get; set; } = 50;

    /// <summary>
    /// Don't flag a folder until we've seen at least this many files in it.
    /// A tiny/empty folder collapsing past half its file count once is normal
    /// churn, not an attack.
    /// </summary>
    public int MinFilesForCollapse { get; set; } = 100;

    /// <summary>
    /// Count of files renamed or new with an unseen extension that, within a single poll tick, would trip
    /// the ExtensionSurge signal. The default of 20 is well above any plausible
    /// single-cycle delta for a user creating a few .docx/.xlsx/.pptx files; an
    /// encryptor that (e.g.) appends `.encrypted` to every file PLUS a `.safe`
    /// note per folder would burn through this in one second.
    /// </summary>
    public int ExtensionSurgeThreshold { get; set; } = 20;
}
