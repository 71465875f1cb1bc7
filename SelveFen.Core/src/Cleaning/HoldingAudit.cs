/*
 * Shapes the record kept for one holding batch: its id, kind, creation time and undone flag, plus
 * each moved file's original and held paths, size and hash.
 */
namespace SelveFen.Core.Cleaning;

internal sealed class HeldEntry
{
    public string OriginalPath { get; set; } = "";
    public string HeldPath { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

internal sealed class HoldingAudit
{
    public string BatchId { get; set; } = "";
    public string Kind { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public bool Undone { get; set; }
    public List<HeldEntry> Entries { get; set; } = new();
}
