/*
 * Maps a tool, its raw text output and optionally its exit code to a status plus a plain-language
 * message. Every path goes through ParseInternal, which builds a whitespace-collapsed copy for
 * phrase matching and a NUL-stripped copy that keeps line breaks for the DISM banner regex. It
 * then dispatches to a per-tool parser that checks phrases in a fixed order and returns the first
 * match. When that parser supplied no message, PlainLanguageFor fills one in, and the raw output
 * is stored unchanged on the result.
 */
using System.Text.RegularExpressions;

namespace SelveFen.Core.Repair;

/// <summary>
/// Turns a repair tool's native output into a <see cref="RepairStepResult"/> with a
/// plain-language summary. All matching is case-insensitive against the
/// collapsed-whitespace normalized form, and every parser returns
/// <see cref="RepairStepStatus.Unknown"/> (never throws) for unmatched output.
///
/// <para><b>DISM matching subtlety (load-bearing):</b> a DISM failure banner
/// ("Error: 0x800f081f") is a hard failure signal.
/// <see cref="RepairTool.DismRestoreHealth"/> must map such output to
/// <see cref="RepairStepStatus.Failed"/> even when it printed a "was found
/// repairable" phrase earlier in the output — otherwise the Check stage reads a
/// genuinely failed restore as a successful repair.</para>
///
/// Portable — no OS APIs, just string matching.
/// </summary>
public static class RepairReportParser
{
    // NUL bytes throw off phrase matching (encoding artifacts), so the DISM
    // parsers get a NUL-stripped copy of the raw output (line breaks intact)
    // alongside the collapsed string.

    /// <summary>Parses a completed tool run, using its exit code for context (e.g. the DISM error banner).</summary>
    public static RepairStepResult Parse(RepairToolResult result)
    {
        // A null result throws here, but a null Output inside it is accepted and parses to
        // Unknown.
        ArgumentNullException.ThrowIfNull(result);
        return ParseInternal(result.Tool, result.Output, result.ExitCode);
    }

    /// <summary>Parses raw output for a specific tool (no exit-code context).</summary>
    public static RepairStepResult Parse(RepairTool tool, string output)
        => ParseInternal(tool, output, exitCode: null);

    /// <summary>
    /// A null exitCode turns off the DISM error-banner check. Through the two-argument overload,
    /// DISM output whose only failure sign is an "Error: 0x..." line therefore comes back Unknown
    /// rather than Failed.
    /// </summary>
    private static RepairStepResult ParseInternal(RepairTool tool, string output, int? exitCode)
    {
        var normalized = Normalize(output);
        // Unlike the normalized copy, this keeps line breaks and indentation, which the
        // line-anchored DismErrorLine pattern needs; it is null when output is null.
        var denulled = output?.Replace("\0", string.Empty);

        // A tool value outside the four known ones gets Unknown with no message, and
        // PlainLanguageFor then labels it with the generic "Repair check".
        var (status, plainLanguage) = tool switch
        {
            RepairTool.SfcScanNow => ParseSfc(normalized),
            RepairTool.DismCheckHealth => ParseDismCheckHealth(normalized, denulled, exitCode),
            RepairTool.DismRestoreHealth => ParseDismRestoreHealth(normalized, denulled, exitCode),
            RepairTool.ChkdskScan => ParseChkdsk(normalized),
            _ => (RepairStepStatus.Unknown, null),
        };

        // Keeps a tool-specific message set by a parser; otherwise the message is built from tool
        // and status. For example, DismRestoreHealth with Repaired gives "Component store repair:
        // corruption was found and repaired."
        plainLanguage ??= PlainLanguageFor(tool, status);
        return new RepairStepResult(tool, status, plainLanguage, output);
    }

    /// <summary>
    /// Strip NUL (utf-16 artifact of legacy-encoded output), collapse whitespace
    /// runs to one space, then trim. Exposed internal so tests can pin the
    /// collapse contract.
    /// </summary>
    internal static string Normalize(string? output)
    {
        // Null and empty both yield an empty string, which every per-tool parser reports as
        // Unknown.
        if (string.IsNullOrEmpty(output))
        {
            return string.Empty;
        }

        var stripped = output.Replace("\0", string.Empty);
        // A line break plus indentation between "component" and "store" becomes a single space, so
        // a phrase that the tool wrapped across lines still matches Contains.
        return WhitespaceRuns.Replace(stripped, " ").Trim();
    }

    // ---- SFC (sfc /scannow) ----------------------------------------------

    private static (RepairStepStatus, string?) ParseSfc(string output)
    {
        if (output.Length == 0)
        {
            return (RepairStepStatus.Unknown, null);
        }

        // Match order matters: the first phrase found decides the status.
        if (Contains(output, "did not find any integrity violations"))
        {
            return (RepairStepStatus.NoProblems, null);
        }
        // Because "unable to fix" is tested before "successfully repaired", output containing both
        // phrases is reported as ProblemsFoundNotRepaired.
        if (Contains(output, "found corrupt files but was unable to fix"))
        {
            return (RepairStepStatus.ProblemsFoundNotRepaired, null);
        }
        if (Contains(output, "found corrupt files and successfully repaired them"))
        {
            return (RepairStepStatus.Repaired, null);
        }
        // The remaining phrases mean SFC stopped without a verdict on file integrity (service
        // start failure, operation refused, reboot pending, no administrator console session), and
        // all map to Failed.
        if (Contains(output, "could not start the repair service"))
        {
            return (RepairStepStatus.Failed, null);
        }
        if (Contains(output, "could not perform the requested operation"))
        {
            return (RepairStepStatus.Failed, null);
        }
        if (Contains(output, "There is a system repair pending which requires reboot to complete"))
        {
            return (RepairStepStatus.Failed, null);
        }
        if (Contains(output, "You must be an administrator running a console session"))
        {
            return (RepairStepStatus.Failed, null);
        }

        return (RepairStepStatus.Unknown, null);
    }

    // ---- DISM /CheckHealth ------------------------------------------------

    private static (RepairStepStatus, string?) ParseDismCheckHealth(string output, string? denulled, int? exitCode)
    {
        if (output.Length == 0)
        {
            return (RepairStepStatus.Unknown, null);
        }

        if (Contains(output, "No component store corruption detected"))
        {
            return (RepairStepStatus.NoProblems, null);
        }
        // This case gets its own message because the generic ProblemsFoundNotRepaired text for
        // DismCheckHealth says the corruption can be repaired.
        if (Contains(output, "The component store is not repairable"))
        {
            return (
                RepairStepStatus.ProblemsFoundNotRepaired,
                "Component store check: corruption was found and cannot be repaired automatically.");
        }
        if (Contains(output, "The component store is repairable"))
        {
            // Repairable corruption maps to ProblemsFoundNotRepaired. That status makes
            // RepairService run RestoreHealth and lets RepairReport.AllHealthy excuse this step if
            // the restore then succeeds.
            return (RepairStepStatus.ProblemsFoundNotRepaired, null);
        }
        if (Contains(output, "Elevated permissions are required to run DISM"))
        {
            return (RepairStepStatus.Failed, null);
        }

        // Generic DISM error banner — see HasDismErrorBanner for the matching rules.
        if (HasDismErrorBanner(output, denulled, exitCode))
        {
            return (RepairStepStatus.Failed, null);
        }

        // Output matching no phrase, and lacking a banner with a non-zero exit code, is Unknown,
        // which RepairService still treats as a reason to attempt RestoreHealth.
        return (RepairStepStatus.Unknown, null);
    }

    // ---- DISM /RestoreHealth ----------------------------------------------

    private static (RepairStepStatus, string?) ParseDismRestoreHealth(string output, string? denulled, int? exitCode)
    {
        if (output.Length == 0)
        {
            return (RepairStepStatus.Unknown, null);
        }

        // Load-bearing: restore failure must read as Failed even if a "was found
        // repairable" phrase appeared earlier in the output.
        if (Contains(output, "The restore operation completed successfully"))
        {
            // The success phrase is tested before every failure phrase, so it decides the status
            // whenever it is present.
            return (RepairStepStatus.Repaired, null);
        }
        // A restore that found nothing to fix reports NoProblems, which AllHealthy accepts as
        // resolving an earlier inspection just as it accepts Repaired.
        if (Contains(output, "No component store corruption detected"))
        {
            return (RepairStepStatus.NoProblems, null);
        }
        // Source files that could not be found or downloaded get specific messages pointing at
        // install media. Both are Failed, so an earlier inspection step stays unhealthy in the
        // report.
        if (Contains(output, "The source files could not be found"))
        {
            return (
                RepairStepStatus.Failed,
                "Component store repair: the repair files could not be found - Windows Update could not supply them, and install media may be needed.");
        }
        if (Contains(output, "The source files could not be downloaded"))
        {
            return (
                RepairStepStatus.Failed,
                "Component store repair: the repair files could not be downloaded - Windows Update could not supply them, and install media may be needed.");
        }
        // The second phrase is broader and also catches failure wording that does not mention the
        // restore.
        if (Contains(output, "The restore operation failed") || Contains(output, "The operation failed"))
        {
            return (RepairStepStatus.Failed, null);
        }
        if (Contains(output, "Elevated permissions are required to run DISM"))
        {
            return (RepairStepStatus.Failed, null);
        }
        // As in the CheckHealth parser, the banner is a last resort after all phrase checks and
        // counts only with a non-zero exit code.
        if (HasDismErrorBanner(output, denulled, exitCode))
        {
            return (RepairStepStatus.Failed, null);
        }

        return (RepairStepStatus.Unknown, null);
    }

    // ---- chkdsk /scan + /forceofflinefix ----------------------------------

    private static (RepairStepStatus, string?) ParseChkdsk(string output)
    {
        if (output.Length == 0)
        {
            return (RepairStepStatus.Unknown, null);
        }

        // "found no problems" does not contain the text "found problems", so the problem checks
        // further down could not misread a clean run even if it were tested later.
        if (Contains(output, "found no problems"))
        {
            return (RepairStepStatus.NoProblems, null);
        }
        // Repair phrases are tested before problem phrases, so output holding both "has found
        // problems" and "and fixed them" is reported as Repaired.
        if (Contains(output, "and fixed them") || Contains(output, "has made corrections to the file system"))
        {
            return (RepairStepStatus.Repaired, null);
        }
        if (Contains(output, "has found problems")
            || Contains(output, "found problems that must be repaired")
            || Contains(output, "found problems with the file system"))
        {
            return (RepairStepStatus.ProblemsFoundNotRepaired, null);
        }
        // Not being able to open the volume, or a RAW drive, means the scan never ran, so both map
        // to Failed.
        if (Contains(output, "Cannot open volume for direct access"))
        {
            return (RepairStepStatus.Failed, null);
        }
        if (Contains(output, "is not available for RAW drives"))
        {
            return (RepairStepStatus.Failed, null);
        }

        return (RepairStepStatus.Unknown, null);
    }

    // ---- DISM error banner helpers ----------------------------------------

    /// <summary>
    /// DISM's error banner is "Error: 0x800f081f" (an error CODE in hex), NOT a
    /// generic word-form "(0x..)" parenthesized code. So hex alone is a weak
    /// signal; we require "Error:" too. The banner match also requires a
    /// non-zero exit code, which is the safest disambiguator against prose like
    /// "No component store corruption detected".
    /// </summary>
    private static bool HasDismErrorBanner(string normalized, string? denulled, int? exitCode)
    {
        // With no exit code, or exit code 0, no banner is reported, so the banner only adds Failed
        // to a run that also failed by exit code; for example, "Error: 0x1f" with exit code 0
        // returns false. Both banner patterns are case-sensitive on "Error:", unlike the phrase
        // checks.
        if (!exitCode.HasValue || exitCode.Value == 0)
        {
            return false;
        }

        // Prefer the uncollapsed-by-line value: the DISM banner is on its own
        // line in real output, so anchor the regex to line starts.
        if (denulled is not null && DismErrorLine.IsMatch(denulled))
        {
            // A banner with indentation or other text before it on its line fails the ^-anchored
            // pattern and is left to the fallback. The fallback still matches " Error: 0x1f"
            // because the collapsed form has a space or the string start before "Error:".
            return true;
        }

        // Fallback: the collapsed string still holds "Error: 0x800f081f", preceded
        // by the start of the string or a space.
        return DismErrorCollapsed.IsMatch(normalized);
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test on normalized text, so each phrase must be written
    /// with single spaces to ever match.
    /// </summary>
    private static bool Contains(string output, string phrase)
        => output.Contains(phrase, StringComparison.OrdinalIgnoreCase);

    // ---- Plain-language fallback per (tool, status) -----------------------

    private static string PlainLanguageFor(RepairTool tool, RepairStepStatus status)
    {
        // The label prefixes every generic message built below.
        var label = tool switch
        {
            RepairTool.DismCheckHealth => "Component store check",
            RepairTool.DismRestoreHealth => "Component store repair",
            RepairTool.SfcScanNow => "System file check",
            RepairTool.ChkdskScan => "Disk check",
            _ => "Repair check",
        };

        // Some tool and status pairs get tool-specific wording instead of the template. Any status
        // outside the four named ones, including Unknown, gives the "could not interpret" message;
        // for example, ChkdskScan with Failed gives "Disk check: the tool failed to run to
        // completion."
        return status switch
        {
            RepairStepStatus.NoProblems => $"{label}: no problems found.",
            RepairStepStatus.Repaired => tool switch
            {
                RepairTool.SfcScanNow => "System file check: corrupt files were found and repaired.",
                RepairTool.ChkdskScan => "Disk check: problems were found and fixed.",
                _ => $"{label}: corruption was found and repaired.",
            },
            RepairStepStatus.ProblemsFoundNotRepaired => tool switch
            {
                RepairTool.SfcScanNow => "System file check: corrupt files were found but could not all be repaired.",
                RepairTool.DismCheckHealth => "Component store check: corruption was found and can be repaired.",
                RepairTool.ChkdskScan => "Disk check: problems were found and were not repaired.",
                _ => $"{label}: corruption was found but was not repaired.",
            },
            RepairStepStatus.Failed => $"{label}: the tool failed to run to completion.",
            _ => $"{label}: we could not interpret this result.",
        };
    }

    // ---- Compiled patterns -------------------------------------------------

    /// <summary>Collapses whitespace runs to one space.</summary>
    private static readonly Regex WhitespaceRuns =
        new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Anchored to a line start (multiline <c>^</c>) so it only matches a DISM
    /// error banner on its own line.
    /// </summary>
    private static readonly Regex DismErrorLine = new(
        @"^Error:\s*0x[0-9a-fA-F]+",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Collapsed-whitespace fallback for the banner check.</summary>
    private static readonly Regex DismErrorCollapsed = new(
        @"(?:^|\s)Error:\s*0x[0-9a-fA-F]+",
        RegexOptions.Compiled);
}
