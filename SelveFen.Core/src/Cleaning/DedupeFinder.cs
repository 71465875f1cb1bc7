/*
 * Finds sets of identical files under several roots and moves the surplus copies into a holding
 * store. FindDuplicates buckets files by length, hashes only the buckets holding two or more
 * files, and picks one survivor from each hash group. RemoveDuplicates then moves only the
 * Duplicates lists, so each survivor stays in place, and Undo restores a batch by its id.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Cleaning;

/// <summary>
/// A set of files with identical content. <see cref="Keep"/> is the copy that
/// survives deduplication; <see cref="Duplicates"/> are removal candidates.
/// </summary>
public sealed record DuplicateGroup(
    string Keep,
    IReadOnlyList<string> Duplicates,
    long Size,
    string Sha256);

/// <summary>
/// Finds content duplicates across a set of directories.
///
/// Files are first grouped by length; only files sharing a length are then
/// hashed in full. Most files differ by length alone, so few files ever get
/// read from disk end to end.
/// </summary>
public static class DedupeFinder
{
    /// <param name="roots">Directories to scan, recursively.</param>
    /// <param name="minBytes">Ignore files smaller than this. Default 4 KB,
    /// which is around one filesystem block — no meaningful saving below it.</param>
    /// <param name="excludePrefix">Optional path prefix to skip (e.g. the holding folder).</param>
    public static IReadOnlyList<DuplicateGroup> FindDuplicates(
        IEnumerable<string> roots, long minBytes = 4096, string? excludePrefix = null)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // Group by size. Files of differing length can never be duplicates.
        var bySize = new Dictionary<long, List<string>>();
        // A file reached through two overlapping roots (a folder and its parent) counts once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in roots)
        {
            // Null, empty or missing roots are skipped rather than raising an error.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            // A subfolder that cannot be listed is skipped; hidden and system files still count.
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
            {
                // This is a plain case-insensitive string test on the full path; a null prefix
                // excludes nothing.
                if (excludePrefix != null &&
                    file.StartsWith(excludePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (!seen.Add(Path.GetFullPath(file))) continue;
                // A file deleted since it was listed is left out; Length reads the same snapshot.
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                var length = info.Length;
                // With the default, a 4095-byte file is dropped and a 4096-byte file is kept.
                if (length < minBytes) continue;
                if (!bySize.TryGetValue(length, out var group))
                    bySize[length] = group = new List<string>();
                group.Add(file);
            }
        }

        var groups = new List<DuplicateGroup>();

        // Hashing only applies to size buckets with more than one file.
        foreach (var (size, candidates) in bySize)
        {
            if (candidates.Count < 2) continue;

            // Files in one size bucket are split by the hash string HoldingStore.ComputeSha256
            // returns, so a bucket of three may yield one matching pair plus a lone file that is
            // dropped.
            foreach (var byHash in candidates.GroupBy(HoldingStore.ComputeSha256))
            {
                var members = byHash.ToList();
                if (members.Count < 2) continue;

                // Keep the shortest, then oldest path as the survivor.
                var ordered = members
                    .OrderBy(f => f.Length)
                    .ThenBy(f => File.GetLastWriteTimeUtc(f))
                    .ThenBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Ordering by path length, then write time, then file name gives a fixed choice;
                // for C:\a\x.txt and C:\photos\x.txt the first is kept.
                groups.Add(new DuplicateGroup(
                    Keep: ordered[0],
                    Duplicates: ordered.Skip(1).ToArray(),
                    Size: size,
                    Sha256: byHash.Key));
            }
        }

        return groups;
    }
}

/// <summary>
/// Removes duplicate copies via the holding folder so every removal stays
/// reversible.
/// </summary>
public sealed class DedupeRemover
{
    private readonly HoldingStore _holding;
    private readonly FeatureGate? _gate;

    public DedupeRemover(string holdingRoot, FeatureGate? gate = null)
    {
        _holding = new HoldingStore(holdingRoot);
        _gate = gate;
    }

    public CleanBatch RemoveDuplicates(IEnumerable<DuplicateGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // When no gate is supplied no check is made; when one is, the check runs before any path
        // is gathered.
        _gate?.Require(Feature.DedupeRemoval);

        // Only the Duplicates lists are collected, so the Keep file of every group is never moved.
        var paths = groups.SelectMany(g => g.Duplicates).ToArray();
        var batch = _holding.MoveToHolding("dedupe", paths);
        return new CleanBatch(batch.BatchId, batch.RemovedCount, batch.TotalBytes, batch.AuditPath);
    }

    public void Undo(string batchId) => _holding.Undo(batchId);
}
