/*
 * Holds what the scanner looks for: known-bad SHA-256 hashes with their threat names, and content
 * patterns, each a plain text fragment matched without regard to case. CreateDefault is the
 * built-in set; Load reads the same shape from signatures.json and throws InvalidDataException
 * when the file is not JSON or lacks that shape, so the caller can fall back to the built-ins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveFen.Core.Scan;

/// <summary>
/// A text fragment that flags a file when its content contains it, ignoring case.
/// <see cref="Name"/> becomes the finding's threat name.
/// </summary>
public sealed record ContentPattern(string Name, string Pattern, ScanFindingKind Kind, ScanSeverity Severity);

/// <summary>
/// The signatures one <see cref="ScanEngine"/> scans with.
/// </summary>
/// <remarks>
/// signatures.json has this shape (both arrays required, enums by name):
/// <code>
/// { "hashes":   [ { "sha256": "275a02…", "threat": "EICAR-Test-File" } ],
///   "patterns": [ { "name": "Ransom-Note", "pattern": "your files are encrypted",
///                   "kind": "RansomwareNoteContent", "severity": "High" } ] }
/// </code>
/// </remarks>
public sealed class SignatureSet
{
    /// <summary>SHA-256 of the 68-byte EICAR anti-virus test file.</summary>
    public const string EicarSha256 = "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f";

    /// <summary>The kinds a content pattern may report; the others belong to the engine's own rules.</summary>
    private static readonly ScanFindingKind[] ContentKinds =
    {
        ScanFindingKind.RansomwareNoteContent,
        ScanFindingKind.EncodedCommandContent,
        ScanFindingKind.OtherContentPattern,
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(null, allowIntegerValues: false) },
    };

    /// <param name="knownBadHashes">SHA-256 in hex (any case) to threat name.</param>
    /// <param name="patterns">Content patterns, tried in this order.</param>
    public SignatureSet(IEnumerable<KeyValuePair<string, string>> knownBadHashes, IEnumerable<ContentPattern> patterns)
    {
        ArgumentNullException.ThrowIfNull(knownBadHashes);
        ArgumentNullException.ThrowIfNull(patterns);

        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in knownBadHashes)
        {
            hashes[pair.Key] = pair.Value;
        }

        KnownBadHashes = hashes;
        Patterns = patterns.ToArray();
    }

    /// <summary>Known-bad SHA-256 hex digests, looked up without regard to case, to threat names.</summary>
    public IReadOnlyDictionary<string, string> KnownBadHashes { get; }

    /// <summary>Content patterns in the order the engine tries them; the first hit wins.</summary>
    public IReadOnlyList<ContentPattern> Patterns { get; }

    /// <summary>
    /// The built-in set: the EICAR test file, common ransom-note phrases and encoded PowerShell
    /// command forms.
    /// </summary>
    public static SignatureSet CreateDefault() => new(
        new Dictionary<string, string> { [EicarSha256] = "EICAR-Test-File" },
        new[]
        {
            new ContentPattern("Ransom-Note", "your files have been encrypted", ScanFindingKind.RansomwareNoteContent, ScanSeverity.High),
            new ContentPattern("Ransom-Note", "your files are encrypted", ScanFindingKind.RansomwareNoteContent, ScanSeverity.High),
            new ContentPattern("Ransom-Note", "to decrypt your files", ScanFindingKind.RansomwareNoteContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "-encodedcommand", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "powershell -enc", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "powershell.exe -enc", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "powershell -e ", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "powershell.exe -e ", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            new ContentPattern("Encoded-PowerShell", "pwsh -enc", ScanFindingKind.EncodedCommandContent, ScanSeverity.High),
            // Scripts that decode their own payload; admin scripts do this too, hence Medium.
            new ContentPattern("Base64-Decoded-Script", "FromBase64String(", ScanFindingKind.EncodedCommandContent, ScanSeverity.Medium),
        });

    /// <summary>Reads a signature set from a JSON file of the shape shown on the class.</summary>
    /// <exception cref="InvalidDataException">The file is not JSON or lacks the expected shape.</exception>
    public static SignatureSet Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        SignatureFile? file;
        try
        {
            file = JsonSerializer.Deserialize<SignatureFile>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Signature file '{path}' is not valid JSON: {ex.Message}", ex);
        }

        if (file?.Hashes is null || file.Patterns is null)
        {
            throw Malformed(path, "it needs both a \"hashes\" and a \"patterns\" array");
        }

        var hashes = new List<KeyValuePair<string, string>>();
        foreach (var entry in file.Hashes)
        {
            if (string.IsNullOrWhiteSpace(entry?.Sha256) || string.IsNullOrWhiteSpace(entry!.Threat))
            {
                throw Malformed(path, "every hash needs \"sha256\" and \"threat\"");
            }

            hashes.Add(new KeyValuePair<string, string>(entry.Sha256!.Trim(), entry.Threat!));
        }

        var patterns = new List<ContentPattern>();
        foreach (var entry in file.Patterns)
        {
            if (string.IsNullOrWhiteSpace(entry?.Name) || string.IsNullOrEmpty(entry!.Pattern)
                || entry.Kind is not { } kind || entry.Severity is not { } severity)
            {
                throw Malformed(path, "every pattern needs \"name\", \"pattern\", \"kind\" and \"severity\"");
            }

            if (Array.IndexOf(ContentKinds, kind) < 0)
            {
                throw Malformed(path, $"pattern kind {kind} is not a content kind");
            }

            patterns.Add(new ContentPattern(entry.Name!, entry.Pattern!, kind, severity));
        }

        return new SignatureSet(hashes, patterns);
    }

    private static InvalidDataException Malformed(string path, string problem) =>
        new($"Signature file '{path}' is malformed: {problem}.");

    private sealed class SignatureFile
    {
        public List<HashEntry?>? Hashes { get; set; }

        public List<PatternEntry?>? Patterns { get; set; }
    }

    private sealed class HashEntry
    {
        public string? Sha256 { get; set; }

        public string? Threat { get; set; }
    }

    private sealed class PatternEntry
    {
        public string? Name { get; set; }

        public string? Pattern { get; set; }

        public ScanFindingKind? Kind { get; set; }

        public ScanSeverity? Severity { get; set; }
    }
}
