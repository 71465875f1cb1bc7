/*
 * Classifies a cookie as allowed or blocked and explains the choice. Evaluate and Explain both
 * call the private Decide, so a decision and its reason always come from the same pass through the
 * ladder. Tracker domains are normalised once in the constructor, and each cookie's domain is
 * normalised the same way before matching. The Identity Keep checks, however, receive the raw name
 * and raw domain.
 */
using SelveFen.Core.Cleaning;

namespace SelveFen.Core.Privacy;

/// <summary>A single cookie observed on the wire, in the form the rule engine evaluates.</summary>
public sealed record CookieContext(string Name, string Domain, bool IsThirdParty);

/// <summary>
/// Decides what to do with cookies using a decision ladder:
/// Identity Keep always wins, then tracker domains are blocked, then third-party cookies are blocked,
/// and finally everything else is allowed. The reason string explains each decision in plain English
/// so the UI can show it to the user.
/// </summary>
public sealed class CookieRuleEngine
{
    private readonly IdentityKeep _keep;
    private readonly ISet<string> _trackerDomains;

    /// <param name="keep">Identity Keep, consulted first so logins and key sessions are never blocked.</param>
    /// <param name="trackerDomains">Known tracker domains. May be null or empty.</param>
    public CookieRuleEngine(IdentityKeep keep, ISet<string>? trackerDomains = null)
    {
        _keep = keep ?? throw new ArgumentNullException(nameof(keep));

        // Entries that normalise to empty, such as whitespace or a bare dot, are dropped, and
        // duplicates collapse. For example, ".Ads.Example.com" and "ads.example.com:443" both
        // become ads.example.com.
        var normalized = new HashSet<string>(StringComparer.Ordinal);
        if (trackerDomains is not null)
        {
            foreach (var domain in trackerDomains)
            {
                var n = NormalizeDomain(domain);
                if (n.Length > 0)
                {
                    normalized.Add(n);
                }
            }
        }

        _trackerDomains = normalized;
    }

    /// <summary>Evaluates the decision ladder for a cookie context and returns allow/block.</summary>
    public CookieDecision Evaluate(CookieContext context) => Decide(context).Decision;

    /// <summary>
    /// Produces a plain-English explanation of the decision for a cookie context, suitable for
    /// showing to the user (e.g. "Allowed — this is a first-party cookie and is not from a known tracker.").
    /// </summary>
    public string Explain(CookieContext context) => Decide(context).Reason;

    private (CookieDecision Decision, string Reason) Decide(CookieContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Name and domain are each offered to IsProtected before any blocking rule, so a protected
        // cookie is allowed even on a tracker domain or when third-party. Empty values are never
        // passed.
        if (!string.IsNullOrEmpty(context.Name) && _keep.IsProtected(context.Name))
        {
            return (CookieDecision.Allow, "Allowed — Identity Keep protects this cookie name as login/session data, and logins are never blocked.");
        }

        if (!string.IsNullOrEmpty(context.Domain) && _keep.IsProtected(context.Domain))
        {
            return (CookieDecision.Allow, "Allowed — Identity Keep protects this site's cookies as login/session data, and logins are never blocked.");
        }

        // Normalisation happens after the Identity Keep checks, so IsProtected sees the domain
        // with its dots, port and letter case intact.
        var domain = NormalizeDomain(context.Domain);

        // An empty domain skips the tracker rule, but the cookie can still be blocked as
        // third-party.
        if (domain.Length > 0 && IsTrackerDomain(domain, out var matchedTracker))
        {
            return (CookieDecision.Block, $"Blocked — {domain} belongs to the tracker domain {matchedTracker}, which is on the block list.");
        }

        if (context.IsThirdParty)
        {
            return (CookieDecision.Block, "Blocked — this is a third-party cookie set by a site other than the one you are visiting.");
        }

        return (CookieDecision.Allow, "Allowed — this is a first-party cookie and is not from a known tracker.");
    }

    /// <summary>
    /// Returns true when <paramref name="domain"/> equals the tracker domain or is a subdomain of
    /// it (so "tracking.example.com" is covered by tracker "example.com"), and reports which
    /// tracker entry matched.
    /// </summary>
    private bool IsTrackerDomain(string domain, out string matchedTracker)
    {
        foreach (var tracker in _trackerDomains)
        {
            // Matching on "." + tracker keeps "notexample.com" from matching tracker
            // "example.com". If two entries match, such as example.com and ads.example.com, the
            // one reported is whichever the set enumerates first.
            if (domain.Equals(tracker, StringComparison.Ordinal) || domain.EndsWith("." + tracker, StringComparison.Ordinal))
            {
                matchedTracker = tracker;
                return true;
            }
        }

        matchedTracker = string.Empty;
        return false;
    }

    /// <summary>Strips port, path, leading dots, and whitespace, and lower-cases the host.</summary>
    private static string NormalizeDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return string.Empty;
        }

        // Example: " .Ads.Example.com:443/x " trims to "Ads.Example.com:443/x", is cut at the
        // colon, which also drops the path, and ends as "ads.example.com".
        var d = domain.Trim().TrimStart('.');

        var colon = d.IndexOf(':');
        if (colon >= 0)
        {
            d = d[..colon];
        }

        var slash = d.IndexOf('/');
        if (slash >= 0)
        {
            d = d[..slash];
        }

        // TrimEnd removes a trailing root dot, so "example.com." matches tracker "example.com".
        return d.Trim().TrimEnd('.').ToLowerInvariant();
    }
}
