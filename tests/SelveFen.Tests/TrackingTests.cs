/*
 * Tests the tracker block: the hosts section through apply, apply again and remove with the
 * file's own lines kept, a write the system refuses, a feed update through the real
 * HttpClientFetcher against a loopback listener, and the licence gate refusing before any fetch.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelveFen.Core.Abstractions;
using SelveFen.Core.Licensing;
using SelveFen.Core.Tracking;

namespace SelveFen.Tests;

public sealed class TrackingTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-tracking-" + Guid.NewGuid().ToString("N"));
    private readonly string _hosts;

    public TrackingTests()
    {
        // The constructor only creates the folder. Each test writes the hosts file itself.
        Directory.CreateDirectory(_dir);
        _hosts = Path.Combine(_dir, "hosts");
    }

    public void Dispose()
    {
        // Clears the read-only or immutable flag before deleting. Otherwise Directory.Delete fails
        // on a file left protected by the refused-write test.
        if (File.Exists(_hosts))
        {
            SetRefused(false);
        }

        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData("# hosts\r\n127.0.0.1 localhost\r\n\r\n::1 localhost\r\n", "\r\n")]
    [InlineData("# hosts\n127.0.0.1 localhost\n", "\n")]
    [InlineData("127.0.0.1 localhost", "\n")]
    public void ApplyApplyRemove_KeepsTheFilesOwnLines(string original, string nl)
    {
        File.WriteAllText(_hosts, original);
        var block = new HostsBlockFile(_hosts);
        var head = original.EndsWith("\n") ? original : original + nl;

        block.ApplyBlock(BuiltinBlocklist.Domains);
        Assert.True(block.IsBlockApplied);
        Assert.StartsWith(head + HostsBlockFile.BeginMarker + nl + "0.0.0.0 " + BuiltinBlocklist.Domains[0] + nl, File.ReadAllText(_hosts));

        // A line the user adds after the section stays after it when the section is replaced.
        File.AppendAllText(_hosts, "10.0.0.5 nas.home" + nl);
        // Applying again replaces the section in place. The user's line appended after EndMarker
        // stays after it rather than being swallowed.
        block.ApplyBlock(new[] { "ads.example" });
        Assert.Equal(
            head + HostsBlockFile.BeginMarker + nl + "0.0.0.0 ads.example" + nl + HostsBlockFile.EndMarker + nl + "10.0.0.5 nas.home" + nl,
            File.ReadAllText(_hosts));

        block.RemoveBlock();
        Assert.False(block.IsBlockApplied);
        // Removing drops the whole section, markers included, and keeps the user's lines on both
        // sides.
        Assert.Equal(head + "10.0.0.5 nas.home" + nl, File.ReadAllText(_hosts));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RefusedWrite_ThrowsUnauthorizedAccess_FileUntouched(bool apply)
    {
        File.WriteAllText(_hosts, "127.0.0.1 localhost\n");
        var block = new HostsBlockFile(_hosts);
        // Applies a section first, so the refused write is tried against a file that already holds
        // one.
        block.ApplyBlock(new[] { "ads.example" });
        var before = File.ReadAllText(_hosts);
        SetRefused(true);

        // Both paths write the file: apply with a different list, or remove.
        Action write = apply ? () => block.ApplyBlock(BuiltinBlocklist.Domains) : block.RemoveBlock;

        Assert.Throws<UnauthorizedAccessException>(write);
        Assert.Equal(before, File.ReadAllText(_hosts));
        // The file is unchanged, so the section applied earlier is still detected.
        Assert.True(block.IsBlockApplied);
    }

    [Fact]
    public async Task Update_ThroughHttpClientFetcher_MergesServedFeed_ReportsFailedFeed()
    {
        const string feed =
            "# a hosts-format list\r\n" +
            "127.0.0.1 localhost\r\n" +
            "127.0.0.1 localhost.localdomain\r\n" +
            "::1 localhost\r\n" +
            "\r\n" +
            "0.0.0.0 0.0.0.0\r\n" +
            "0.0.0.0 Tracker.Example  # inline comment\r\n" +
            "0.0.0.0 tracker.example\r\n" +
            "0.0.0.0 doubleclick.net\r\n" +
            "10.1.2.3\r\n" +
            "plain.example\r\n";
        // Binds port 0 so the system chooses a free port, then releases it for HttpListener to
        // reuse.
        var port = FreePort();
        var good = $"http://127.0.0.1:{port}/good";
        var bad = $"http://127.0.0.1:{port}/bad";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly two requests, one per feed URL: 200 with the feed for /good and 500 for
        // anything else.
        var server = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath == "/good" ? feed : "boom");
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/good" ? 200 : 500;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });

        var service = new TrackerBlockService(new HttpClientFetcher(), new FeatureGate(LicenseTier.Pro), new[] { good, bad });
        var snapshot = await service.UpdateAsync();
        // Fails with a timeout if the fetcher did not make both requests within ten seconds.
        await server.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(BuiltinBlocklist.Domains.Concat(new[] { "tracker.example", "plain.example" }), snapshot.Domains);
        // The good feed is credited with 3 entries while only two new domains are appended; the
        // failed feed gets no count.
        Assert.Equal(new[] { (good, 3) }, snapshot.SourceCounts);
        var error = Assert.Single(snapshot.Errors);
        // The failed feed appears as one error string that begins with its URL.
        Assert.StartsWith(bad, error);
    }

    [Fact]
    public async Task Update_OnFreeTier_RefusesBeforeAnyFetch()
    {
        var fetcher = new CountingFetcher();
        var service = new TrackerBlockService(fetcher, new FeatureGate(LicenseTier.Free), new[] { "http://127.0.0.1:9/" });

        await Assert.ThrowsAsync<FeatureNotLicensedException>(() => service.UpdateAsync());
        // Zero calls shows the licence check happens before any fetch starts.
        Assert.Equal(0, fetcher.Calls);
    }

    [Fact]
    public async Task Update_CallerCancellation_IsNotRecordedAsAFeedError()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        var service = new TrackerBlockService(new CountingFetcher(), new FeatureGate(LicenseTier.Pro), new[] { "http://127.0.0.1:9/" });

        // The token is cancelled before the call, so UpdateAsync must end with an
        // OperationCanceledException (or a subclass) instead of returning a snapshot.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.UpdateAsync(cts.Token));
    }

    /// <summary>Makes the system refuse writes to the hosts file even for root (immutable flag on Linux).</summary>
    private void SetRefused(bool refused)
    {
        if (OperatingSystem.IsWindows())
        {
            File.SetAttributes(_hosts, refused ? FileAttributes.ReadOnly : FileAttributes.Normal);
            return;
        }

        // Runs chattr +i or -i on the file and requires exit code 0, so a tool failure stops the
        // test instead of leaving the flag in an unknown state.
        using var chattr = Process.Start("chattr", (refused ? "+i " : "-i ") + _hosts)!;
        chattr.WaitForExit();
        Assert.Equal(0, chattr.ExitCode);
    }

    private static int FreePort()
    {
        // The OS assigns a free port for port 0, which is then read from the bound endpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class CountingFetcher : IHttpFetcher
    {
        public int Calls { get; private set; }

        public Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default)
        {
            Calls++;
            // The call is counted before the token check, so a cancelled call still shows up in
            // Calls.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(string.Empty);
        }
    }
}
