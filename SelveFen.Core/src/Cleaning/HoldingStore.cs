/*
 * Moves files into a per-batch folder under a holding root and records each file's original path,
 * held path, size and SHA-256 in a JSON audit, so Undo can move them back later. MoveToHolding
 * writes the audit before moving anything. Undo finds that audit from the batch id alone, so the
 * audits folder is the only link between the two calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveFen.Core.Cleaning;

/// Holding: moves cleaned files into the holding folder with an audit; reversible via Undo.
internal sealed class HoldingStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _holdingRoot;

    public HoldingStore(string holdingRoot)
    {
        if (string.IsNullOrWhiteSpace(holdingRoot))
            throw new ArgumentException("Holding root is required.", nameof(holdingRoot));
        // The root is resolved once here, so every later path is built from an absolute root and
        // does not depend on later changes to the current directory.
        _holdingRoot = Path.GetFullPath(holdingRoot);
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        // Convert.ToHexString turns the 32-byte digest into 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The id is a UTC stamp to the second, a hyphen, and the first 8 hex characters of a new GUID,
    /// so two batches made in the same second still get distinct ids.
    /// </summary>
    public static string NewBatchId() =>
        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];

    public HoldingBatch MoveToHolding(string kind, IReadOnlyList<string> files)
    {
        var batchId = NewBatchId();
        var batchDir = Path.Combine(_holdingRoot, "files", batchId);
        var auditDir = Path.Combine(_holdingRoot, "audits");
        Directory.CreateDirectory(batchDir);
        Directory.CreateDirectory(auditDir);
        var entries = new List<HeldEntry>();
        foreach (var file in files)
        {
            // Paths that no longer exist are dropped without error, so a batch can hold fewer
            // entries than were passed in.
            if (!File.Exists(file)) continue;
            var full = Path.GetFullPath(file);
            // The running entry index prefixes each name so that same-named files from different
            // folders do not collide: C:\a\x.tmp and C:\b\x.tmp become 0-x.tmp and 1-x.tmp.
            var heldPath = Path.Combine(batchDir, $"{entries.Count}-{Path.GetFileName(full)}");
            entries.Add(new HeldEntry
            {
                OriginalPath = full,
                HeldPath = heldPath,
                Size = new FileInfo(full).Length,
                Sha256 = ComputeSha256(full),
            });
        }

        var audit = new HoldingAudit
        {
            BatchId = batchId,
            Kind = kind,
            CreatedUtc = DateTimeOffset.UtcNow,
            Undone = false,
            Entries = entries,
        };
        // The audit is written before any move. If a move throws partway, the entries already
        // moved are still recorded, and Undo can bring them back because it skips only held files
        // that are absent.
        var auditPath = Path.Combine(auditDir, kind + "-" + batchId + ".json");
        File.WriteAllText(auditPath, JsonSerializer.Serialize(audit, JsonOptions));

        var moved = 0;
        long bytes = 0;
        foreach (var entry in entries)
        {
            File.Move(entry.OriginalPath, entry.HeldPath);
            moved++;
            bytes += entry.Size;
        }
        return new HoldingBatch(batchId, moved, bytes, auditPath);
    }

    public void Undo(string batchId)
    {
        var auditDir = Path.Combine(_holdingRoot, "audits");
        var auditFile = Directory.Exists(auditDir)
            ? Directory.EnumerateFiles(auditDir, "*-" + batchId + ".json").FirstOrDefault()
            : null;
        if (auditFile is null)
            throw new FileNotFoundException($"No holding audit found for batch '{batchId}'.", batchId);

        var audit = JsonSerializer.Deserialize<HoldingAudit>(File.ReadAllText(auditFile))
                    ?? throw new InvalidDataException($"Holding audit '{auditFile}' is corrupt.");
        foreach (var entry in audit.Entries)
        {
            if (!File.Exists(entry.HeldPath)) continue;
            var dir = Path.GetDirectoryName(entry.OriginalPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // An original that exists again is never overwritten, and that entry's held copy stays
            // in the batch folder.
            if (!File.Exists(entry.OriginalPath))
                File.Move(entry.HeldPath, entry.OriginalPath);
        }

        audit.Undone = true;
        File.WriteAllText(auditFile, JsonSerializer.Serialize(audit, JsonOptions));
    }
}
