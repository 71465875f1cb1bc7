/*
 * Detects signs of ransomware in a list of watched folders by planting canary files and comparing
 * recursive folder snapshots between polls. PlantCanaries writes fixed bytes into each existing
 * folder and stores the file's SHA-256 in _canaries. CaptureBaseline fills _baseline with one
 * snapshot per folder and re-hashes the canaries. PollOnce then rescans every folder, compares
 * each scan with _baseline, checks the canaries, and reports alerts both through its return list
 * and through AlertRaised. It then replaces the baseline with the new snapshot, so later polls
 * compare against that scan. A folder with no baseline gets only its canary checked, and
 * _canaryAlerted stops an unchanged tampered canary from alerting again.
 */
using System.Security.Cryptography;
using System.Text;
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Ransom;

/// <summary>
/// Ransomware guard for one or more watched folders (typically Documents, Downloads, and
/// Desktop). <para>
/// It works in two layers:
/// </para>
/// <list type="number">
/// <item>
/// <description>
/// <b>Canary tripwires.</b> A tiny, obviously-real-looking canary file is planted in each watched
/// folder and remembered by its SHA-256. Ransomware that encrypts every file in a folder always
/// touches the canary too, so a missing or changed canary is a reliable signal of an active attack.
/// Planting requires <see cref="Feature.FullRansomwareGuard"/> when a gate is supplied; checking
/// canaries that have been planted is never gated.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Snapshot comparison.</b> The guard snapshots each watched folder (file name to
/// lowercase extension) and, on every poll, compares the current state against that baseline.
/// Ransomware leaves fingerprints behind, and this detects them:
/// <list type="bullet">
/// <item>
/// <description>
/// File-count collapse (all editions) — a large share of files has vanished, which is how naive
/// ransomware behaves when it deletes the originals after writing encrypted copies.
/// </description>
/// </item>
/// <item>
/// <description>
/// Extension surge (Pro) — many files suddenly renamed to different extensions, or new files
/// appearing with extensions that were not there before, means files are being encrypted.
/// </description>
/// </item>
/// </list>
/// Each detection raises an <see cref="RansomwareAlert"/> on the thread that calls
/// <see cref="PollOnce"/>.
/// </description>
/// </item>
/// </list>
/// </summary>
public sealed class RansomwareGuard
{
    /// <summary>
    /// A point-in-time snapshot of a single watched folder: file name to lowercase extension, plus the
    /// set of distinct extensions seen. Snapshots are immutable; a fresh one is taken on every scan
    /// (see <see cref="Scan"/>).
    /// </summary>
    private sealed record FolderSnapshot(IReadOnlyDictionary<string, string> Files, ISet<string> Extensions)
    {
        /// <summary>
        /// Counts files in the whole tree, because Scan recurses; the collapse check compares this
        /// value between two consecutive snapshots.
        /// </summary>
        public int Count => Files.Count;
    }

    // The fixed bytes written into every canary file. The content is small, plain text that nothing
    // would draw any attention to, which is exactly what makes it a useful tripwire: any change to
    // it is a deliberate signal from outside the guard.
    private static readonly byte[] CanaryContent = Encoding.ASCII.GetBytes("SelveFen canary document.\n");

    /// <summary>
    /// Copied once in the constructor, so later changes to the caller's sequence are not seen.
    /// Folder strings are also the ordinal keys of _baseline and _canaries, so one folder written
    /// two different ways counts as two folders.
    /// </summary>
    private readonly List<string> _folders;
    private readonly RansomwareGuardOptions _options;
    private readonly FeatureGate? _gate;
    /// <summary>
    /// Holds the snapshot from the last CaptureBaseline or PollOnce for each folder, keyed by the
    /// folder string exactly as it was given.
    /// </summary>
    private readonly Dictionary<string, FolderSnapshot> _baseline = new(StringComparer.Ordinal);

    // One canary per folder: full path to its SHA-256, taken at planting time (or re-taken by
    // CaptureBaseline). _canaryAlerted holds canary paths that already produced a CanaryTampered alert,
    // so a still-altered canary does not spam one alert on every poll — it only alerts once per change.
    private readonly Dictionary<string, (string Path, string Sha256)> _canaries = new(StringComparer.Ordinal);
    private readonly HashSet<string> _canaryAlerted = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a guard for the given watched folders, with tuning <paramref name="options"/> (defaults
    /// to <see cref="RansomwareGuardOptions"/>). A non-null <paramref name="gate"/> controls which
    /// detections run: canary checks and file-count collapse always run, while extension surge
    /// detection and canary planting are gated on <see cref="Feature.FullRansomwareGuard"/>.
    /// </summary>
    public RansomwareGuard(IEnumerable<string> folders, RansomwareGuardOptions? options = null, FeatureGate? gate = null)
    {
        // Only the sequence itself is checked; its entries are not validated, and a folder that
        // does not exist simply scans as empty.
        ArgumentNullException.ThrowIfNull(folders);

        _folders = folders.ToList();
        _options = options ?? new RansomwareGuardOptions();
        _gate = gate;
    }

    /// <summary>
    /// Raised on the thread that calls <see cref="PollOnce"/> for each alert produced. <see cref="PollOnce"/>
    /// also returns the same alerts, so subscribing is optional.
    /// </summary>
    public event EventHandler<RansomwareAlert>? AlertRaised;

    /// <summary>
    /// Plants a canary in every existing watched folder and records its SHA-256. Missing folders are
    /// skipped. For a folder that already had a canary, the canary is overwritten with the same bytes
    /// at the same path.
    /// <para>
    /// When a gate is supplied, this requires <see cref="Feature.FullRansomwareGuard"/>.
    /// </para>
    /// </summary>
    public void PlantCanaries()
    {
        // Runs before any file is written, so an unlicensed call throws
        // FeatureNotLicensedException and plants nothing; with no gate the call is never refused.
        _gate?.Require(Feature.FullRansomwareGuard);

        foreach (var folder in _folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // Reuse the canary path this guard already chose for this folder, or pick a fresh random
            // one. The random hex suffix avoids colliding with a real file of the same name.
            string canaryPath;
            // Keyed by folder, so repeated plantings reuse one canary per folder instead of adding
            // new files.
            if (_canaries.TryGetValue(folder, out var existing))
            {
                canaryPath = existing.Path;
            }
            else
            {
                // Four random bytes give eight lowercase hex characters in the name; this happens
                // only the first time a folder gets a canary.
                var suffix = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                canaryPath = Path.Combine(folder, "SelveFen-Canary-" + suffix + ".docx");
            }

            // WriteAllBytes overwrites an existing file at the path, which puts a tampered canary
            // back to the fixed content. The stored hash is then read back from disk rather than
            // computed from CanaryContent.
            File.WriteAllBytes(canaryPath, CanaryContent);
            _canaries[folder] = (canaryPath, HashFile(canaryPath));
            // Clearing the mark lets the freshly written canary raise a new CanaryTampered alert
            // if it changes again.
            _canaryAlerted.Remove(canaryPath);
        }
    }

    /// <summary>
    /// Takes the current baseline of every watched folder's layout (file name to lowercase extension),
    /// and re-records each canary's current SHA-256 as its expected baseline, so an intentional change
    /// the user accepted is not reported as tampering. Call this at a point where the user knows the
    /// folders are in a good state — after planting canaries that is normally the right call.
    /// </summary>
    public void CaptureBaseline()
    {
        // The baseline is rebuilt from scratch. A missing or unreadable folder gets an empty
        // snapshot, and the collapse check never fires against that snapshot because its count is
        // below any positive MinFilesForCollapse.
        _baseline.Clear();

        foreach (var folder in _folders)
        {
            _baseline[folder] = Scan(folder);
        }

        // Treat the current canary contents as the new expected state. Only canaries that still
        // exist are refreshed; a missing canary keeps its old record so it is still reported.
        foreach (var folder in _folders)
        {
            if (_canaries.TryGetValue(folder, out var canary) && File.Exists(canary.Path))
            {
                _canaries[folder] = (canary.Path, HashFile(canary.Path));
                _canaryAlerted.Remove(canary.Path);
            }
        }
    }

    /// <summary>
    /// Takes one snapshot of the current state and returns any alerts raised by comparing it against
    /// the stored baseline (and against planted canaries). Each alert is also raised on
    /// <see cref="AlertRaised"/> before this returns. A folder that does not exist is treated as empty.
    /// </summary>
    public IReadOnlyList<RansomwareAlert> PollOnce()
    {
        var alerts = new List<RansomwareAlert>();

        foreach (var folder in _folders)
        {
            // Taken once before any check, so the collapse check, the surge check and the baseline
            // update at the end of the loop all see the same scan.
            var snapshot = Scan(folder);

            // If CaptureBaseline was never called for this folder, both comparison checks are
            // skipped on this poll. The snapshot is still stored at the end, so comparisons start
            // on the next poll.
            if (_baseline.TryGetValue(folder, out var previous) && previous is not null)
            {
                // File-count collapse — a shrink from a meaningful baseline of at least
                // MinFilesForCollapse files. This is the guard's basic detector, so it is not
                // Pro-gated.
                if (previous.Count >= _options.MinFilesForCollapse &&
                    snapshot.Count < previous.Count * (100 - _options.DropPercent) / 100.0)
                {
                    // Example: with a baseline of 200 files and a DropPercent of 30, the limit is
                    // 200 * 70 / 100.0 = 140, so 139 files or fewer alert and 140 does not. The
                    // product is integer arithmetic, and the division by 100.0 makes the limit
                    // fractional.
                    AddAlert(alerts, new RansomwareAlert(
                        RansomwareAlertKind.FileCountCollapse,
                        folder,
                        $"ALERT: {folder} dropped from {previous.Count} to {snapshot.Count} files (possible mass encryption/deletion)",
                        DateTimeOffset.UtcNow));
                }

                // Extension surge — Pro behavioural detection. In free mode the surge check is
                // skipped, but the count-collapse and canary checks still run.
                if (_gate is null || _gate.IsEnabled(Feature.FullRansomwareGuard))
                {
                    // Runs only when a baseline exists and the gate allows it; with no gate at all
                    // it always runs.
                    var surgeCount = CountExtensionSurge(previous, snapshot);
                    // The test is >=, so a count exactly equal to ExtensionSurgeThreshold alerts.
                    if (surgeCount >= _options.ExtensionSurgeThreshold)
                    {
                        AddAlert(alerts, new RansomwareAlert(
                            RansomwareAlertKind.ExtensionSurge,
                            folder,
                            $"ALERT: {folder} shows an extension surge: {surgeCount} files renamed or appearing with new extensions (possible mass encryption)",
                            DateTimeOffset.UtcNow));
                    }
                }
            }

            // Canary check — runs in every mode (the gate is intentionally not consulted here).
            if (_canaries.TryGetValue(folder, out var canary) && !_canaryAlerted.Contains(canary.Path))
            {
                // A canary already in _canaryAlerted is skipped entirely, so nothing more is
                // reported for it until PlantCanaries or CaptureBaseline clears the mark.
                string? reason = null;

                // Existence is checked before hashing because HashFile opens the file. A present
                // file is compared by its full lowercase hex hash, ordinally; one that is held open
                // exclusively, or vanishes before it is read, is reported and the poll goes on.
                try
                {
                    if (!File.Exists(canary.Path))
                    {
                        reason = "is missing";
                    }
                    else if (!string.Equals(HashFile(canary.Path), canary.Sha256, StringComparison.Ordinal))
                    {
                        reason = "has changed content";
                    }
                }
                catch (IOException)
                {
                    reason = "could not be read";
                }
                catch (UnauthorizedAccessException)
                {
                    reason = "could not be read";
                }

                if (reason is not null)
                {
                    // Marked together with the alert, so the next poll skips this canary even if
                    // it is still missing or changed.
                    _canaryAlerted.Add(canary.Path);
                    AddAlert(alerts, new RansomwareAlert(
                        RansomwareAlertKind.CanaryTampered,
                        folder,
                        $"ALERT: canary file {canary.Path} {reason} (possible ransomware activity)",
                        DateTimeOffset.UtcNow));
                }
            }

            // Because the baseline rolls forward here, every check compares consecutive polls. For
            // example, going from 200 files to 150 and then to 100 is judged as a 25% drop and
            // then a 33% drop, not as one 50% drop.
            _baseline[folder] = snapshot;
        }

        return alerts;
    }

    /// <summary>
    /// Adds <paramref name="alert"/> to the returned list and raises <see cref="AlertRaised"/>.
    /// </summary>
    private void AddAlert(List<RansomwareAlert> alerts, RansomwareAlert alert)
    {
        alerts.Add(alert);
        // Handlers run synchronously inside PollOnce. An exception from a handler leaves PollOnce
        // before the current folder's baseline is updated and before the remaining folders are
        // processed.
        AlertRaised?.Invoke(this, alert);
    }

    /// <summary>
    /// Counts files that look encrypted or rewritten compared with <paramref name="previous"/>. A file
    /// is counted when its base name matches a previous file but its extension changed (renamed), or
    /// its base name is new while its extension is unfamiliar (new file with an unknown extension).
    /// </summary>
    private static int CountExtensionSurge(FolderSnapshot previous, FolderSnapshot current)
    {
        // Only bare file names are compared, not relative paths, so files with the same name in
        // different subfolders merge into one entry here.
        var previousStems = new HashSet<string>(StringComparer.Ordinal);
        var previousNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in previous.Files.Keys)
        {
            var name = Path.GetFileName(path);
            previousNames.Add(name);
            previousStems.Add(GetStem(name));
        }

        int count = 0;
        // Example: previous holds report.docx and photo.jpg. In current, report.docx.locked counts
        // as renamed (stem "report" was seen, the name is new), and notes.xyz counts because both
        // .xyz and "notes" are unseen. photo.jpg is unchanged and holiday.jpg reuses the known
        // .jpg, so neither is counted.
        foreach (var (path, extension) in current.Files)
        {
            var name = Path.GetFileName(path);
            var stem = GetStem(name);

            // Renamed: same base name as something that existed before, but a file name that did
            // not exist before.
            if (previousStems.Contains(stem) && !previousNames.Contains(name))
            {
                count++;
                continue;
            }

            // New file with an extension nobody had before — the classic encrypted-copy signature
            // where ransomware rewrites files to a brand-new extension.
            if (!previous.Extensions.Contains(extension) && !previousStems.Contains(stem))
            {
                count++;
                continue;
            }
        }

        return count;
    }

    /// <summary>
    /// The part of a file name before its first dot, so "report.docx" and "report.docx.encrypted"
    /// share the stem "report". File names without a dot are their own stem.
    /// </summary>
    private static string GetStem(string fileName)
    {
        // Splits at the first dot, so a name starting with a dot, such as .gitignore, has an empty
        // stem and shares it with every other such file.
        var firstDot = fileName.IndexOf('.');
        return firstDot >= 0 ? fileName[..firstDot] : fileName;
    }

    /// <summary>
    /// Enumerates a folder recursively into a snapshot of file name (relative path) to lowercase
    /// extension, and collects the distinct extensions. A folder that does not exist, or that cannot
    /// be read itself, yields an empty snapshot; a subfolder that cannot be listed is left out.
    /// </summary>
    private static FolderSnapshot Scan(string folder)
    {
        // Keys compare ordinally, so names that differ only in letter case are different entries.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var extensions = new HashSet<string>(StringComparer.Ordinal);

        if (Directory.Exists(folder))
        {
            IEnumerable<string> paths;

            try
            {
                // Materialize so an exception during enumeration does not surface half-way through
                // the foreach body below. A subfolder that cannot be listed is skipped, so the rest
                // of the tree is still watched; hidden and system files are counted.
                paths = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).ToList();
            }
            catch (IOException)
            {
                // Unreadable directory tree — treat the folder as empty.
                paths = Array.Empty<string>();
            }
            catch (UnauthorizedAccessException)
            {
                // Permission problems are handled the same way; the guard should not crash
                // because a folder cannot be read.
                paths = Array.Empty<string>();
            }

            foreach (var path in paths)
            {
                // Keys are relative to the watched folder. A file without an extension records an
                // empty string, which then counts as an extension that has been seen.
                var relative = Path.GetRelativePath(folder, path);
                var extension = Path.GetExtension(path).ToLowerInvariant();
                files[relative] = extension;
                extensions.Add(extension);
            }
        }

        return new FolderSnapshot(files, extensions);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file at <paramref name="path"/>, computed by streaming the file.
    /// </summary>
    private static string HashFile(string path)
    {
        // Any exception from opening the file, such as for a locked file, propagates to the
        // caller; PollOnce reports it as a tampered canary, the other callers do not catch it.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
