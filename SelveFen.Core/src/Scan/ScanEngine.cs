/*
 * Scans a file or a folder and reports at most one finding per file: the first rule that hits.
 * The rules run in this order: known-bad SHA-256, a document or media extension followed by an
 * executable one, a small executable whose Authenticode signature is not valid, then the
 * signature set's content patterns on files small enough to read whole. A file that cannot be
 * read is skipped, and so is a subfolder that cannot be listed; the folder asked for must exist.
 */
using System.Security.Cryptography;
using System.Text;
using SelveFen.Core.Abstractions;

namespace SelveFen.Core.Scan;

/// <summary>
/// Runs the scan behind both Protection screens. It keeps no state between scans.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>Executables below this size (2 MiB) get the Authenticode check.</summary>
    public const long SmallExecutableMaxBytes = 2 * 1024 * 1024;

    /// <summary>Files up to this size (1 MiB) are read whole and matched against the content patterns.</summary>
    public const long ContentScanMaxBytes = 1024 * 1024;

    /// <summary>Extensions Windows runs when the file is opened.</summary>
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".com", ".pif", ".msi", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse",
        ".wsf", ".hta", ".ps1",
    };

    /// <summary>Extensions a disguised program pretends to have, as in invoice.pdf.exe.</summary>
    private static readonly HashSet<string> DocumentOrMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".txt", ".odt", ".csv",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".mp3", ".wav", ".mp4", ".avi", ".mkv", ".mov",
    };

    private readonly SignatureSet _signatures;
    private readonly IAuthenticodeChecker _authenticode;

    public ScanEngine(SignatureSet signatures, IAuthenticodeChecker authenticode)
    {
        ArgumentNullException.ThrowIfNull(signatures);
        ArgumentNullException.ThrowIfNull(authenticode);
        _signatures = signatures;
        _authenticode = authenticode;
    }

    /// <summary>
    /// Scans <paramref name="path"/>: one file, or every file in a folder, including every
    /// subfolder when <paramref name="recursive"/> is true and the top level only otherwise.
    /// </summary>
    /// <exception cref="DirectoryNotFoundException">The path is neither a file nor a folder.</exception>
    public IReadOnlyList<ScanFinding> ScanPath(string path, bool recursive = true)
    {
        ArgumentNullException.ThrowIfNull(path);
        var findings = new List<ScanFinding>();

        if (File.Exists(path))
        {
            AddIfFound(findings, path);
            return findings;
        }

        var folders = new Stack<string>();
        folders.Push(path);
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            string[] files;
            string[] subfolders;
            try
            {
                files = Directory.GetFiles(folder);
                subfolders = recursive ? Directory.GetDirectories(folder) : [];
            }
            catch (Exception ex) when (folder != path && ex is IOException or UnauthorizedAccessException)
            {
                // A subfolder that vanished or is closed to this user must not end the whole scan;
                // the folder asked for still throws, so a wrong path is reported.
                continue;
            }

            foreach (var file in files)
            {
                AddIfFound(findings, file);
            }

            foreach (var subfolder in subfolders)
            {
                folders.Push(subfolder);
            }
        }

        return findings;
    }

    private void AddIfFound(List<ScanFinding> findings, string file)
    {
        try
        {
            var finding = ScanFile(file);
            if (finding is not null)
            {
                findings.Add(finding);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked, deleted mid-scan or unreadable: skipped.
        }
    }

    private ScanFinding? ScanFile(string file)
    {
        var length = new FileInfo(file).Length;

        // A small file is read once and serves both the hash and the content patterns.
        var content = length <= ContentScanMaxBytes ? File.ReadAllBytes(file) : null;
        string sha256;
        if (content is not null)
        {
            sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        }
        else
        {
            using var stream = File.OpenRead(file);
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        if (_signatures.KnownBadHashes.TryGetValue(sha256, out var threat))
        {
            return new ScanFinding(file, threat,
                $"Its SHA-256 hash ({sha256}) is that of the known threat \"{threat}\".",
                ScanSeverity.High, ScanFindingKind.KnownBadFile);
        }

        var name = Path.GetFileName(file);
        var extension = Path.GetExtension(name);
        if (ExecutableExtensions.Contains(extension))
        {
            // Trailing spaces are trimmed so "invoice.pdf      .exe" counts as well.
            var innerExtension = Path.GetExtension(Path.GetFileNameWithoutExtension(name).TrimEnd());
            if (DocumentOrMediaExtensions.Contains(innerExtension))
            {
                return new ScanFinding(file, "Disguised-Executable",
                    $"The name \"{name}\" puts the program extension \"{extension}\" after the document or media extension \"{innerExtension}\".",
                    ScanSeverity.High, ScanFindingKind.DoubleExtension);
            }

            // Unknown (no signature check possible) gives no finding; only a definite NotValid does.
            if (length < SmallExecutableMaxBytes && _authenticode.Check(file) == AuthenticodeStatus.NotValid)
            {
                return new ScanFinding(file, "Unsigned-Executable",
                    $"It is a small program ({length:N0} bytes, \"{extension}\") without a valid digital signature.",
                    ScanSeverity.Medium, ScanFindingKind.SmallUnsignedExecutable);
            }
        }

        if (content is not null && _signatures.Patterns.Count > 0)
        {
            var text = Decode(content);
            foreach (var pattern in _signatures.Patterns)
            {
                if (text.Contains(pattern.Pattern, StringComparison.OrdinalIgnoreCase))
                {
                    return new ScanFinding(file, pattern.Name,
                        $"Its content contains \"{pattern.Pattern}\", a known {pattern.Name} pattern.",
                        pattern.Severity, pattern.Kind);
                }
            }
        }

        return null;
    }

    /// <summary>UTF-8 unless a byte-order mark says otherwise; binary bytes still keep their ASCII runs.</summary>
    private static string Decode(byte[] content)
    {
        using var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
