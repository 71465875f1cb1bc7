/*
 * Tests the file alert store: it returns the newest N records oldest-first, skips malformed lines,
 * and answers empty for a missing log or a non-positive N.
 */
using SelveFen.Core.Alerts;

namespace SelveFen.Tests;

public sealed class AlertStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-alerts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private static AlertRecord Alert(int i) =>
        new(new DateTimeOffset(2025, 1, 1, 0, 0, i, TimeSpan.Zero), "Ransomware", "guard", "alert " + i);

    [Fact]
    public void ReadRecent_ReturnsNewestN_OldestFirst_SkippingBadLines()
    {
        var store = new FileAlertStore(Path.Combine(_dir, "logs", AlertChannels.DefaultLogFileName));
        Assert.Empty(store.ReadRecent(3));

        for (var i = 0; i < 4; i++) store.Append(Alert(i));
        File.AppendAllText(store.FilePath, "{ broken\n\n");
        store.Append(Alert(4));

        Assert.Equal(new[] { Alert(2), Alert(3), Alert(4) }, new FileAlertStore(store.FilePath).ReadRecent(3));
        Assert.Equal(5, store.ReadRecent(10).Count);
        Assert.Empty(store.ReadRecent(0));
    }
}
