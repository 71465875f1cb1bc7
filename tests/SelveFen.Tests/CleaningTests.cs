/*
 * Tests the cleaner (preview, clean and undo over a Temp and an Installer target, and over two
 * targets naming one folder) and duplicate finding, removal and undo, including the Pro gate on
 * removal.
 */
using SelveFen.Core.Cleaning;
using SelveFen.Core.Licensing;

namespace SelveFen.Tests;

public sealed class CleaningTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-clean-" + Guid.NewGuid().ToString("N"));

    public CleaningTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string relative, int size, byte fill = 1, int ageDays = 0)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        if (ageDays > 0) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return Path.GetFullPath(path);
    }

    [Fact]
    public void Cleaner_PreviewsCleansAndUndoes_TempAndInstallerTargets()
    {
        var tempA = Write("temp/a.tmp", 10);
        var tempNested = Write("temp/sub/b.log", 20);
        var kept = Write("temp/sessionid", 5);                   // Identity Keep name
        var oldSetup = Write("dl/Setup.EXE", 30, ageDays: 45);
        var newSetup = Write("dl/new.msi", 40, ageDays: 10);     // younger than 30 days
        var oldText = Write("dl/readme.txt", 50, ageDays: 45);   // not an installer
        var nestedSetup = Write("dl/sub/old.iso", 60, ageDays: 45); // not top-level
        var cleaner = new Cleaner(IdentityKeep.CreateDefault(), Path.Combine(_dir, "holding"), new[]
        {
            new CleanTarget(Path.Combine(_dir, "temp"), CleanTargetKind.Temp),
            new CleanTarget(Path.Combine(_dir, "dl"), CleanTargetKind.Installer),
            new CleanTarget(Path.Combine(_dir, "missing"), CleanTargetKind.Cache),
        });

        var plan = cleaner.Preview();
        Assert.Equal(new[] { tempA, tempNested, oldSetup }.OrderBy(p => p),
            plan.Files.Select(f => Path.GetFullPath(f.Path)).OrderBy(p => p));
        Assert.Equal(60, plan.TotalBytes);

        var batch = cleaner.Execute(plan);
        Assert.Equal(3, batch.RemovedCount);
        Assert.Equal(60, batch.TotalBytes);
        Assert.True(File.Exists(batch.AuditPath));
        Assert.False(File.Exists(tempA) || File.Exists(tempNested) || File.Exists(oldSetup));
        Assert.True(File.Exists(kept) && File.Exists(newSetup) && File.Exists(oldText) && File.Exists(nestedSetup));

        cleaner.Undo(batch.BatchId);
        Assert.True(File.Exists(tempA) && File.Exists(tempNested) && File.Exists(oldSetup));
    }

    [Fact]
    public void Cleaner_TwoTargetsNamingOneFolder_PlanMoveAndUndoEachFileOnce()
    {
        var files = new[] { Write("temp/one.tmp", 10), Write("temp/sub/two.tmp", 20) };
        var temp = Path.Combine(_dir, "temp");
        var cleaner = new Cleaner(IdentityKeep.CreateDefault(), Path.Combine(_dir, "holding"), new[]
        {
            new CleanTarget(temp + Path.DirectorySeparatorChar, CleanTargetKind.Temp),
            new CleanTarget(temp, CleanTargetKind.Temp),
        });

        var plan = cleaner.Preview();
        Assert.Equal(files, plan.Files.Select(f => Path.GetFullPath(f.Path)).OrderBy(p => p));

        var batch = cleaner.Execute(plan);
        Assert.Equal(2, batch.RemovedCount);
        Assert.DoesNotContain(files, File.Exists);

        cleaner.Undo(batch.BatchId);
        Assert.All(files, f => Assert.True(File.Exists(f)));
    }

    [Fact]
    public void Undo_UnknownBatch_Throws()
    {
        var cleaner = new Cleaner(IdentityKeep.CreateDefault(), Path.Combine(_dir, "holding"), Array.Empty<CleanTarget>());
        Assert.Throws<FileNotFoundException>(() => cleaner.Undo("20000101-000000-deadbeef"));
    }

    [Fact]
    public void Dedupe_FindsRemovesAndUndoes_KeepingShortestPath()
    {
        var keep = Write("root/k.bin", 4096, fill: 7);
        var dup = Write("root/sub/k.bin", 4096, fill: 7);
        Write("root/sub/z.bin", 4096, fill: 8);        // same size, other content
        Write("root/s1.bin", 4095, fill: 9);           // below the 4096-byte minimum
        Write("root/s2.bin", 4095, fill: 9);
        var root = Path.Combine(_dir, "root");
        var holding = Path.Combine(root, "holding");   // inside the scanned root

        var group = Assert.Single(DedupeFinder.FindDuplicates(new[] { root, "", Path.Combine(_dir, "none") }));
        Assert.Equal(keep, Path.GetFullPath(group.Keep));
        Assert.Equal(dup, Path.GetFullPath(Assert.Single(group.Duplicates)));
        Assert.Equal(4096, group.Size);

        var remover = new DedupeRemover(holding, new FeatureGate(LicenseTier.Pro));
        var batch = remover.RemoveDuplicates(new[] { group });
        Assert.Equal(1, batch.RemovedCount);
        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(dup));
        Assert.Empty(DedupeFinder.FindDuplicates(new[] { root }, excludePrefix: holding));

        remover.Undo(batch.BatchId);
        Assert.True(File.Exists(dup));
    }

    [Fact]
    public void Dedupe_EqualPathLengths_KeepsOldest()
    {
        Write("a/x.bin", 5000, fill: 3);
        var older = Write("b/x.bin", 5000, fill: 3, ageDays: 5);

        var group = Assert.Single(DedupeFinder.FindDuplicates(new[] { _dir }));
        Assert.Equal(older, Path.GetFullPath(group.Keep));
    }

    [Fact]
    public void Dedupe_OverlappingRoots_CountEachFileOnce()
    {
        var original = Write("home/Downloads/p.jpg", 5000, fill: 4);
        var copy = Write("home/Pictures/p.jpg", 5000, fill: 4);
        var home = Path.Combine(_dir, "home");

        var group = Assert.Single(DedupeFinder.FindDuplicates(new[] { Path.Combine(home, "Downloads"), home }));
        var duplicate = Assert.Single(group.Duplicates);
        Assert.Equal(new[] { original, copy }, new[] { group.Keep, duplicate }.Select(Path.GetFullPath).OrderBy(p => p, StringComparer.Ordinal));
    }

    [Fact]
    public void DedupeRemoval_BelowPro_IsRefusedAndMovesNothing()
    {
        var dup = Write("root/sub/k.bin", 4096, fill: 7);
        var group = new DuplicateGroup(Write("root/k.bin", 4096, fill: 7), new[] { dup }, 4096, "");
        var remover = new DedupeRemover(Path.Combine(_dir, "holding"), new FeatureGate(LicenseTier.Free));

        var ex = Assert.Throws<FeatureNotLicensedException>(() => remover.RemoveDuplicates(new[] { group }));
        Assert.Equal(LicenseTier.Pro, ex.RequiredTier);
        Assert.True(File.Exists(dup));
    }
}
