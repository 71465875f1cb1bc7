/*
 * Decides whether a cookie, storage entry or file path must be kept out of cleaning by checking it
 * against four lists: domains, exact cookie names, cookie-name prefixes and local-storage wildcard
 * patterns. CreateDefault supplies the built-in lists. IsProtected runs the checks in that order
 * and stops at the first hit, using WildcardMatch for the patterns.
 */
namespace SelveFen.Core.Cleaning;

/// Identity keep: protected cookies / storage that we must never delete.
public sealed class IdentityKeep
{
    public IReadOnlyList<string> Domains { get; }
    public IReadOnlyList<string> CookiePrefixes { get; }
    public IReadOnlyList<string> CookieNames { get; }
    public IReadOnlyList<string> LocalStoragePatterns { get; }

    public IdentityKeep(
        IEnumerable<string> domains,
        IEnumerable<string> cookiePrefixes,
        IEnumerable<string> cookieNames,
        IEnumerable<string> localStoragePatterns)
    {
        // ToArray copies each sequence, so later changes to the caller's collections do not alter
        // these lists. A null list throws.
        Domains = (domains ?? throw new ArgumentNullException(nameof(domains))).ToArray();
        CookiePrefixes = (cookiePrefixes ?? throw new ArgumentNullException(nameof(cookiePrefixes))).ToArray();
        CookieNames = (cookieNames ?? throw new ArgumentNullException(nameof(cookieNames))).ToArray();
        LocalStoragePatterns = (localStoragePatterns ?? throw new ArgumentNullException(nameof(localStoragePatterns))).ToArray();
    }

    public static IdentityKeep CreateDefault() => new(
        domains: new[]
        {
            "google.com", "gmail.com", "youtube.com", "accounts.google.com",
            "facebook.com", "instagram.com", "messenger.com", "whatsapp.com",
            "x.com", "twitter.com", "tiktok.com", "snapchat.com", "reddit.com",
            "linkedin.com", "discord.com", "threads.net", "telegram.org",
            "pinterest.com", "tumblr.com",
            "netflix.com", "hulu.com", "disneyplus.com", "primevideo.com",
            "max.com", "tv.apple.com", "peacocktv.com", "paramountplus.com",
            "crunchyroll.com", "spotify.com", "music.apple.com", "tidal.com",
            "twitch.tv", "kick.com", "discoveryplus.com",
            "chat.openai.com", "claude.ai", "gemini.google.com", "perplexity.ai",
            "meta.ai", "muse.ai", "microsoft.com", "apple.com", "amazon.com",
            "github.com",
        },
        cookiePrefixes: new[]
        {
            "SID", "HSID", "SSID", "APISID", "SAPISID", "__Host-", "__Secure-",
            "session", "sessionid", "auth", "token", "remember", "csrf",
            "_gh_sess", "c_user", "xs",
        },
        cookieNames: new[]
        {
            "sid", "ssid", "session", "sessionid", "auth", "token", "access_token",
            "refresh_token", "csrftoken", "c_user", "xs", "datr", "sb", "id_token",
        },
        localStoragePatterns: new[]
        {
            "*auth*", "*token*", "*session*", "*login*", "*credential*",
        });

    /// <summary>
    /// Only the domain check looks at the whole input, case-insensitively, for the domain as a whole
    /// host name or a parent of one (x.com matches .x.com and mail.x.com_0.localstorage, not
    /// dropbox.com or x.company.org); the other three checks look only at the last path segment.
    /// For example, C:\Cookies\sessionid matches the name list and __Secure-abc matches the prefix
    /// list. Null or empty input is never protected.
    /// </summary>
    public bool IsProtected(string nameOrPath)
    {
        if (string.IsNullOrEmpty(nameOrPath)) return false;
        var fileName = Path.GetFileName(nameOrPath);

        foreach (var domain in Domains)
        {
            if (ContainsHost(nameOrPath, domain))
                return true;
        }

        foreach (var name in CookieNames)
        {
            if (string.Equals(fileName, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        foreach (var prefix in CookiePrefixes)
        {
            if (fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        foreach (var pattern in LocalStoragePatterns)
        {
            if (WildcardMatch(fileName, pattern))
                return true;
        }

        return false;
    }

    /// True when domain stands in value with no host-name character before it but a dot, and
    /// none after it, at any of its case-insensitive occurrences.
    private static bool ContainsHost(string value, string domain)
    {
        for (var at = value.IndexOf(domain, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = value.IndexOf(domain, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + domain.Length;
            if ((at == 0 || value[at - 1] == '.' || !IsHostChar(value[at - 1])) &&
                (end == value.Length || !IsHostChar(value[end])))
                return true;
        }
        return false;
    }

    private static bool IsHostChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '.';

    /// Case-insensitive match with '*' (any run) and '?' (any single char).
    internal static bool WildcardMatch(string value, string pattern)
    {
        // Two-pointer match with one backtrack point: star holds the position of the last '*' seen
        // in the pattern, and mark holds the value position where that star began. On a mismatch
        // after a star, the star absorbs one more character and matching resumes. Tracing value
        // myAuthKey against pattern *auth*: the star skips m and y, A-u-t-h match
        // case-insensitively, and the final star absorbs Key.
        var v = 0;
        var p = 0;
        var star = -1;
        var mark = 0;
        while (v < value.Length)
        {
            if (p < pattern.Length &&
                (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(value[v])))
            {
                p++;
                v++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                mark = v;
            }
            else if (star >= 0)
            {
                p = star + 1;
                mark++;
                v = mark;
            }
            else
            {
                return false;
            }
        }

        while (p < pattern.Length && pattern[p] == '*') p++;
        // Reaching the pattern end after skipping trailing stars means a full match: abc* matches
        // abc, and an empty value matches only an empty or all-star pattern.
        return p == pattern.Length;
    }
}
