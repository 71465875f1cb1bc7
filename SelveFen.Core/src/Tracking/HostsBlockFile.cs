/*
 * Writes, finds and removes SelveFen's tracker block in a hosts file. The block is one section of
 * "0.0.0.0 domain" lines between a begin and an end marker line; every other line of the file is
 * copied through as it was, in its place, with its own line ending. A section whose end marker is
 * missing runs to the end of the file. New lines take the file's line ending (CRLF when the file
 * has one, else LF, else the platform's). A write the system refuses surfaces as the
 * UnauthorizedAccessException the file APIs throw, before the file is opened for writing.
 */
using System.IO;
using System.Text;

namespace SelveFen.Core.Tracking;

public sealed class HostsBlockFile
{
    public const string BeginMarker = "# BEGIN SelveFen tracker block";
    public const string EndMarker = "# END SelveFen tracker block";

    private readonly string _hostsPath;

    public HostsBlockFile(string hostsPath)
    {
        ArgumentNullException.ThrowIfNull(hostsPath);
        _hostsPath = hostsPath;
    }

    /// <summary>True while the file holds the begin marker line; read from the file on each call.</summary>
    public bool IsBlockApplied => FindSection(File.ReadAllText(_hostsPath)).Start >= 0;

    /// <summary>
    /// Writes one "0.0.0.0 domain" line per domain inside the markers. An earlier section is replaced
    /// where it stands; without one, the section goes at the end of the file.
    /// </summary>
    public void ApplyBlock(IEnumerable<string> domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        var text = File.ReadAllText(_hostsPath);
        var newline = DetectNewline(text);
        var (start, end) = FindSection(text);
        var before = start >= 0 ? text[..start] : text;
        var after = start >= 0 ? text[end..] : string.Empty;

        var builder = new StringBuilder(before);
        // Only a last line without an ending needs one; otherwise nothing is added, so repeated
        // applies do not pile up blank lines.
        if (before.Length > 0 && !before.EndsWith("\n", StringComparison.Ordinal))
        {
            builder.Append(newline);
        }

        builder.Append(BeginMarker).Append(newline);
        foreach (var domain in domains)
        {
            builder.Append("0.0.0.0 ").Append(domain).Append(newline);
        }

        builder.Append(EndMarker).Append(newline);
        builder.Append(after);
        File.WriteAllText(_hostsPath, builder.ToString());
    }

    /// <summary>Takes the section out and leaves the rest; a file without one is not written.</summary>
    public void RemoveBlock()
    {
        var text = File.ReadAllText(_hostsPath);
        var (start, end) = FindSection(text);
        if (start < 0)
        {
            return;
        }

        File.WriteAllText(_hostsPath, text[..start] + text[end..]);
    }

    /// <summary>
    /// Returns where the section's begin line starts and where the line after its end marker
    /// starts, or Start -1 when there is no begin marker.
    /// </summary>
    private static (int Start, int End) FindSection(string text)
    {
        var start = -1;
        var pos = 0;
        while (pos < text.Length)
        {
            var eol = text.IndexOf('\n', pos);
            var next = eol < 0 ? text.Length : eol + 1;
            var line = text.Substring(pos, next - pos).Trim();
            if (start < 0)
            {
                if (line == BeginMarker)
                {
                    start = pos;
                }
            }
            else if (line == EndMarker)
            {
                return (start, next);
            }

            pos = next;
        }

        return (start, text.Length);
    }

    private static string DetectNewline(string text)
    {
        if (text.IndexOf("\r\n", StringComparison.Ordinal) >= 0)
        {
            return "\r\n";
        }

        return text.IndexOf('\n') >= 0 ? "\n" : Environment.NewLine;
    }
}
