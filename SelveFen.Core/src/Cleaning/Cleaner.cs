/*
 * Builds a list of files to remove from configured target folders and moves them into a holding
 * store as one batch that can later be undone. Preview walks each existing target. From ordinary
 * targets it takes every nested file; from installer targets it takes only top-level files with an
 * installer extension that are older than the age limit. It drops any file the keep reports as
 * protected. Execute hands the plan's paths to the holding store, so a plan must come from Preview
 * first, and Undo reverses a batch by its id.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Cleaning;

public sealed record PlannedFile(string Path, long Size);

public sealed class CleanPlan
{
    internal CleanPlan(IReadOnlyList<PlannedFile> files)
    {
        Files = files;
        // Sizes are read during Preview, so TotalBytes reflects the files as they were at that
        // moment.
        TotalBytes = files.Sum(f => f.Size);
    }

    public IReadOnlyList<PlannedFile> Files { get; }
    public long TotalBytes { get; }
    public int Count => Files.Count;
}

public sealed record CleanBatch(string BatchId, int RemovedCount, long TotalBytes, string AuditPath);

public sealed class Cleaner
{
    private readonly IdentityKeep _keep;
    private readonly HoldingStore _holding;
    private readonly IReadOnlyList<CleanTarget> _targets;
    private readonly TimeSpan _installerMinAge;

    public Cleaner(
        IdentityKeep keep,
        string holdingRoot,
        IEnumerable<CleanTarget> targets,
        TimeSpan? installerMinAge = null)
    {
        _keep = keep ?? throw new ArgumentNullException(nameof(keep));
        _holding = new HoldingStore(holdingRoot);
        _targets = (targets ?? throw new ArgumentNullException(nameof(targets))).ToArray();
        _installerMinAge = installerMinAge ?? TimeSpan.FromDays(30);
    }

    public CleanPlan Preview()
    {
        var files = new List<PlannedFile>();
        // A file reached through two targets that name one folder is planned once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in _targets)
        {
            if (!Directory.Exists(target.Path)) continue;

            IEnumerable<string> candidates;
            if (target.Kind == CleanTargetKind.Installer)
            {
                // With the 30-day default, a file last written 45 days ago is older than the
                // cutoff and is planned, while one written 10 days ago is skipped.
                var cutoff = DateTime.UtcNow - _installerMinAge;
                candidates = Directory.EnumerateFiles(target.Path, "*", SearchOption.TopDirectoryOnly)
                    .Where(f => InstallerExtensions.Contains(Path.GetExtension(f)))
                    .Where(f => File.GetLastWriteTimeUtc(f) < cutoff);
            }
            else
            {
                // A subfolder that cannot be listed is skipped; hidden and system files still count.
                candidates = Directory.EnumerateFiles(target.Path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 });
            }

            foreach (var file in candidates)
            {
                if (_keep.IsProtected(file)) continue;
                if (!seen.Add(Path.GetFullPath(file))) continue;
                // A file deleted since it was listed is left out; Length reads the same snapshot.
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                files.Add(new PlannedFile(file, info.Length));
            }
        }
        return new CleanPlan(files);
    }

    public CleanBatch Execute(CleanPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var paths = plan.Files.Select(f => f.Path).ToArray();
        var batch = _holding.MoveToHolding("clean", paths);
        return new CleanBatch(batch.BatchId, batch.RemovedCount, batch.TotalBytes, batch.AuditPath);
    }

    public void Undo(string batchId) => _holding.Undo(batchId);

    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so Setup.EXE counts as an installer.
    /// </summary>
    private static readonly HashSet<string> InstallerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".msi", ".exe", ".iso", ".dmg"
    };
}
