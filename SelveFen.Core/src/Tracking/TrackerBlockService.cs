/*
 * Fetches the tracker feeds and merges them with the built-in list into one snapshot. The licence
 * gate is asked first, so a refused update fetches nothing. Each feed is fetched in turn through
 * the IHttpFetcher and read line by line: a '#' starts a comment, and every remaining word that
 * looks like a domain is kept, so hosts-format lines ("0.0.0.0 ads.example") and plain domain lines
 * both work, while addresses and localhost names are skipped. Names are lower-cased and each is
 * kept once, built-in ones first, then in feed order. A feed that fails adds one error line and
 * leaves the rest of the update going; only the caller's own cancellation stops it.
 */
using System.Net;
using SelveFen.Core.Abstractions;
using SelveFen.Core.Licensing;

namespace SelveFen.Core.Tracking;

/// <summary>
/// One update's result: the merged domains, when the feeds were read, how many domains each feed
/// that was read gave (by feed URL), and one line per feed that failed.
/// </summary>
public sealed record TrackerListSnapshot(
    IReadOnlyList<string> Domains,
    DateTimeOffset FetchedAt,
    IReadOnlyList<(string Name, int Count)> SourceCounts,
    IReadOnlyList<string> Errors);

public sealed class TrackerBlockService
{
    /// <summary>Public hosts-format ad and tracker lists.</summary>
    public static IReadOnlyList<string> DefaultFeeds { get; } = new[]
    {
        "https://adaway.org/hosts.txt",
        "https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=0&mimetype=plaintext",
        "https://someonewhocares.org/hosts/zero/hosts",
    };

    private static readonly HashSet<string> LocalNames = new(StringComparer.Ordinal)
    {
        "localhost", "localhost.localdomain", "local", "broadcasthost",
    };

    private readonly IHttpFetcher _fetcher;
    /// <summary>
    /// Optional; when null, no feature check runs.
    /// </summary>
    private readonly FeatureGate? _gate;
    private readonly IReadOnlyList<string> _feeds;

    /// <param name="feeds">Feed URLs in merge order; <see cref="DefaultFeeds"/> when null.</param>
    public TrackerBlockService(IHttpFetcher fetcher, FeatureGate? gate = null, IReadOnlyList<string>? feeds = null)
    {
        _fetcher = fetcher ?? throw new ArgumentNullException(nameof(fetcher));
        _gate = gate;
        _feeds = feeds ?? DefaultFeeds;
    }

    public async Task<TrackerListSnapshot> UpdateAsync(CancellationToken ct = default)
    {
        _gate?.Require(Feature.TrackerListAutoUpdate);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var domains = new List<string>();
        foreach (var domain in BuiltinBlocklist.Domains)
        {
            var lower = domain.ToLowerInvariant();
            if (seen.Add(lower))
            {
                domains.Add(lower);
            }
        }

        var counts = new List<(string Name, int Count)>();
        var errors = new List<string>();
        foreach (var feed in _feeds)
        {
            string text;
            try
            {
                text = await _fetcher.GetStringAsync(feed, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                errors.Add($"{feed}: {ex.Message}");
                continue;
            }

            var fromFeed = ReadDomains(text);
            counts.Add((feed, fromFeed.Count));
            foreach (var domain in fromFeed)
            {
                if (seen.Add(domain))
                {
                    domains.Add(domain);
                }
            }
        }

        return new TrackerListSnapshot(domains, DateTimeOffset.UtcNow, counts, errors);
    }

    /// <summary>The feed's distinct lower-case domains, in the order they first appear.</summary>
    private static List<string> ReadDomains(string text)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var rawLine in text.Split('\n'))
        {
            var hash = rawLine.IndexOf('#');
            var line = hash >= 0 ? rawLine[..hash] : rawLine;
            foreach (var word in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = word.ToLowerInvariant();
                if (IsDomain(name) && seen.Add(name))
                {
                    result.Add(name);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// A dotted name of letters, digits, '-' and '_' that is neither an address nor a localhost name.
    /// </summary>
    private static bool IsDomain(string name)
    {
        if (name.IndexOf('.') < 0 || LocalNames.Contains(name) || IPAddress.TryParse(name, out _))
        {
            return false;
        }

        foreach (var c in name)
        {
            if (!(c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c is '-' or '_' or '.'))
            {
                return false;
            }
        }

        return true;
    }
}
