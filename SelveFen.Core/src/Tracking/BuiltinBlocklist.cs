/*
 * Holds the short built-in list of well-known tracker and ad domains. The hosts block writes it as
 * it stands, and the cookie rules use it as their tracker set, where a listed domain also covers
 * its subdomains. Because a hosts file only matches whole names, the busiest hosts under a listed
 * domain are named as well.
 */
namespace SelveFen.Core.Tracking;

public static class BuiltinBlocklist
{
    /// <summary>Lower-case domain names, each listed once.</summary>
    public static IReadOnlyList<string> Domains { get; } = new[]
    {
        "doubleclick.net",
        "ad.doubleclick.net",
        "stats.g.doubleclick.net",
        "googleadservices.com",
        "www.googleadservices.com",
        "googlesyndication.com",
        "pagead2.googlesyndication.com",
        "google-analytics.com",
        "www.google-analytics.com",
        "ssl.google-analytics.com",
        "googletagmanager.com",
        "www.googletagmanager.com",
        "app-measurement.com",
        "adservice.google.com",
        "pixel.facebook.com",
        "an.facebook.com",
        "ads.twitter.com",
        "analytics.twitter.com",
        "ads.linkedin.com",
        "px.ads.linkedin.com",
        "bat.bing.com",
        "ads.yahoo.com",
        "analytics.yahoo.com",
        "amazon-adsystem.com",
        "aax.amazon-adsystem.com",
        "scorecardresearch.com",
        "sb.scorecardresearch.com",
        "quantserve.com",
        "pixel.quantserve.com",
        "adnxs.com",
        "ib.adnxs.com",
        "criteo.com",
        "criteo.net",
        "adsrvr.org",
        "moatads.com",
        "rubiconproject.com",
        "pubmatic.com",
        "openx.net",
        "casalemedia.com",
        "demdex.net",
        "omtrdc.net",
        "krxd.net",
        "bluekai.com",
        "mathtag.com",
        "taboola.com",
        "outbrain.com",
        "hotjar.com",
        "static.hotjar.com",
        "mixpanel.com",
        "api.mixpanel.com",
    };
}
