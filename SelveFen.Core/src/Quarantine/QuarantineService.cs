/*
 * Moves files into an encrypted holding folder and puts them back later. QuarantineFile reads the
 * plaintext, hashes it, encrypts it through VaultService.Protect, writes the ciphertext and
 * deletes the original. It then writes a JSON QuarantineRecord to the ciphertext path plus
 * ".meta.json". ListQuarantined reads those sidecars back. Restore finds a sidecar by the same
 * naming rule, decrypts the file with VaultService.Unprotect and rewrites the original path. That
 * suffix is the only link between an encrypted file and its record.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using SelveFen.Core.Vault;

namespace SelveFen.Core.Quarantine;

/// <summary>
/// Records one file that was moved into quarantine.
/// </summary>
public sealed class QuarantineRecord
{
    /// <summary>Where the file was before it was quarantined.</summary>
    public string Original { get; set; } = string.Empty;

    /// <summary>Where the encrypted copy now lives inside the quarantine folder.</summary>
    public string Quarantined { get; set; } = string.Empty;

    /// <summary>The name of what was removed as a threat, e.g. "EICAR-Test-File".</summary>
    public string Threat { get; set; } = string.Empty;

    /// <summary>Why the file is being quarantined.</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>When the file was quarantined, in the local "s" (sortable) format.</summary>
    public string Time { get; set; } = string.Empty;

    /// <summary>The SHA-256 of the plaintext, lowercase hex.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Creates an empty record, as used when reading metadata sidecars.</summary>
    public QuarantineRecord()
    {
    }

    /// <summary>Creates a record with every field filled in.</summary>
    public QuarantineRecord(string original, string quarantined, string threat, string reason, string time, long size, string sha256)
    {
        Original = original;
        Quarantined = quarantined;
        Threat = threat;
        Reason = reason;
        Time = time;
        Size = size;
        Sha256 = sha256;
    }

    /// <summary>The plaintext size, in bytes, of the file before it was encrypted.</summary>
    public long Size { get; set; }
}

/// <summary>
/// Keeps remediated files safe but out of the way: each one is encrypted with the
/// <see cref="VaultService"/> and stored in the quarantine folder together with a small JSON
/// metadata sidecar that records where it came from. An encrypted file can later be put back at
/// its original location with <see cref="Restore"/>, using the same vault.
/// </summary>
public sealed class QuarantineService
{
    /// <summary>
    /// JSON options used for metadata sidecars: pretty-printed so the files are human-readable,
    /// and case-insensitive on read so restore does not depend on the exact property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Used for both Protect in QuarantineFile and Unprotect in Restore.
    /// </summary>
    private readonly VaultService _vault;
    private readonly string _quarantineDirectory;

    /// <summary>
    /// Creates a service that encrypts quarantined files with <paramref name="vault"/> and stores
    /// both the encrypted files and their metadata sidecars in <paramref name="quarantineDirectory"/>.
    /// The directory is created on demand when the first file is quarantined.
    /// </summary>
    public QuarantineService(VaultService vault, string quarantineDirectory)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _quarantineDirectory = quarantineDirectory ?? throw new ArgumentNullException(nameof(quarantineDirectory));
    }

    /// <summary>Gets the quarantine folder every encrypted file and metadata sidecar is stored in.</summary>
    public string QuarantineDirectory => _quarantineDirectory;

    /// <summary>
    /// Encrypts the file at <paramref name="path"/> into the quarantine folder, writes a JSON
    /// metadata sidecar next to it, deletes the original file, and returns the metadata record.
    /// The SHA-256 and size recorded are those of the plaintext, taken before encryption.
    /// </summary>
    public QuarantineRecord QuarantineFile(string path, string threat, string reason)
    {
        // Harmless when the folder already exists, and it must come before the ciphertext is
        // written into it.
        Directory.CreateDirectory(_quarantineDirectory);

        // Read the plaintext and fingerprint it before encrypting, so the metadata always describes
        // the original content rather than the ciphertext.
        var bytes = File.ReadAllBytes(path);
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Protect receives the whole plaintext array, so the file is held in memory as both
        // plaintext and ciphertext; nothing is streamed.
        var encrypted = _vault.Protect(bytes);

        // One ".quarantined" file per quarantine action, named after the original plus a timestamp
        // and a random hex suffix, so quarantines of the same name within one second do not collide.
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // The stamp is local time with one-second resolution. For example, bad.exe becomes
        // bad.exe-<14 digits>-<8 hex digits>.quarantined.
        var suffix = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        var encryptedName = Path.GetFileName(path) + "-" + stamp + "-" + suffix + ".quarantined";
        var encryptedPath = Path.Combine(_quarantineDirectory, encryptedName);
        File.WriteAllBytes(encryptedPath, encrypted);

        // The original is deleted only after the encrypted copy has been written, so a failed
        // write leaves the original in place.
        File.Delete(path);

        // Original is stored as a full path resolved against the current directory, so a relative
        // input still restores to the same absolute location. Time comes from a second
        // DateTime.Now call and can differ slightly from the stamp in the file name.
        var record = new QuarantineRecord(
            Path.GetFullPath(path),
            encryptedPath,
            threat,
            reason,
            DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
            bytes.Length,
            sha256);

        // ListQuarantined and Restore find records only through this name, the ciphertext path
        // plus ".meta.json".
        var metaPath = encryptedPath + ".meta.json";
        File.WriteAllText(metaPath, JsonSerializer.Serialize(record, JsonOptions));

        return record;
    }

    /// <summary>
    /// Lists every quarantined file by reading the metadata sidecars in the quarantine folder.
    /// Malformed sidecars are skipped.
    /// </summary>
    public IReadOnlyList<QuarantineRecord> ListQuarantined()
    {
        var records = new List<QuarantineRecord>();

        if (!Directory.Exists(_quarantineDirectory))
        {
            return records;
        }

        // Sorted by sidecar path, ignoring case. Because each name is the original file name
        // followed by the stamp, entries for the same file name list in time order.
        var metaFiles = Directory.EnumerateFiles(_quarantineDirectory, "*.meta.json")
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var metaPath in metaFiles)
        {
            try
            {
                // A sidecar holding the JSON literal null deserializes to null and is skipped by
                // the check below.
                var record = JsonSerializer.Deserialize<QuarantineRecord>(File.ReadAllText(metaPath), JsonOptions);
                if (record is not null)
                {
                    records.Add(record);
                }
            }
            catch
            {
                // A corrupt or truncated sidecar should not hide the healthy entries.
            }
        }

        return records;
    }

    /// <summary>
    /// Restores a quarantined file: decrypts it with the vault, writes the plaintext back to its
    /// original path (re-creating missing parent folders), and removes the encrypted file together
    /// with its metadata sidecar. Returns the original path.
    /// </summary>
    /// <param name="quarantinedPath">The encrypted file inside the quarantine folder to restore.</param>
    /// <exception cref="FileNotFoundException">Thrown when no metadata sidecar lists this file.</exception>
    /// <exception cref="InvalidDataException">Thrown when the metadata sidecar cannot be parsed.</exception>
    public string Restore(string quarantinedPath)
    {
        // Takes the path of the encrypted file, not the original path; the sidecar is found by
        // appending ".meta.json".
        var metaPath = quarantinedPath + ".meta.json";
        if (!File.Exists(metaPath))
        {
            throw new FileNotFoundException("Quarantine metadata not found.", metaPath);
        }

        var record = JsonSerializer.Deserialize<QuarantineRecord>(File.ReadAllText(metaPath), JsonOptions)
            ?? throw new InvalidDataException($"Could not parse quarantine metadata '{metaPath}'.");

        var encrypted = File.ReadAllBytes(quarantinedPath);
        // Decryption comes before any write, so nothing at the original path changes until the
        // plaintext is in hand.
        var bytes = _vault.Unprotect(encrypted);

        var parent = Path.GetDirectoryName(record.Original);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // WriteAllBytes replaces any file that is now at the original path.
        File.WriteAllBytes(record.Original, bytes);

        // Both quarantine files are deleted only after the plaintext has been written back, so if
        // that write fails the entry can still be listed and restored.
        File.Delete(quarantinedPath);
        File.Delete(metaPath);

        return record.Original;
    }
}
