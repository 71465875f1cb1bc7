/*
 * Tests the cookie rule engine's ladder: Identity Keep, tracker domains (with subdomains and
 * normalisation), third-party cookies, then allow.
 */
using SelveFen.Core.Cleaning;
using SelveFen.Core.Privacy;

namespace SelveFen.Tests;

public sealed class PrivacyTests
{
    /// <summary>
    /// The tracker list mixes forms: a leading dot, upper case and a port, plus a blank entry and a
    /// lone dot that must not end up matching every domain. Reasons name the normalised tracker
    /// domain.
    /// </summary>
    private static readonly CookieRuleEngine Engine = new(
        IdentityKeep.CreateDefault(),
        new HashSet<string> { ".Tracker.NET", "ads.example.org:443", "  ", "." });

    /// <summary>
    /// Identity Keep is checked first, so a protected name or site is allowed even on a tracker
    /// domain. Trackers cover their subdomains but not domains that merely end in the same letters,
    /// and a tracker's parent domain is not itself a tracker. An empty domain falls through to the
    /// third-party rule.
    /// </summary>
    [Theory]
    [InlineData("sessionid", "tracker.net", true, CookieDecision.Allow, "Identity Keep protects this cookie name")]
    [InlineData("_ga", "accounts.google.com", true, CookieDecision.Allow, "Identity Keep protects this site")]
    [InlineData("_ga", "tracker.net", false, CookieDecision.Block, "tracker domain tracker.net")]
    [InlineData("_ga", ".PX.Tracker.net:8080/path", false, CookieDecision.Block, "tracker domain tracker.net")]
    [InlineData("_ga", "ads.example.org", false, CookieDecision.Block, "tracker domain ads.example.org")]
    [InlineData("_ga", "nottracker.net", false, CookieDecision.Allow, "first-party")]
    [InlineData("_ga", "dropbox.com", true, CookieDecision.Block, "third-party")]     // not Identity Keep's x.com
    [InlineData("_ga", "example.org", true, CookieDecision.Block, "third-party")]
    [InlineData("_ga", "", true, CookieDecision.Block, "third-party")]
    [InlineData("prefs", "shop.example", false, CookieDecision.Allow, "first-party")]
    public void Ladder_DecidesAndExplains(string name, string domain, bool thirdParty, CookieDecision expected, string reason)
    {
        var cookie = new CookieContext(name, domain, thirdParty);

        Assert.Equal(expected, Engine.Evaluate(cookie));
        Assert.Contains(reason, Engine.Explain(cookie));
    }
}
