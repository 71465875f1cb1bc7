/*
 * Encrypts and decrypts byte and string secrets under one 32-byte master key. The key is created
 * on first need, written to disk only after passing through the injected protector, and then
 * cached in memory. Protect, Unprotect, the string helpers and the transport pair all fetch that
 * key through GetMasterKey, so the first call of any of them may create the key file. Vault blobs
 * start with a one-byte format version that Unprotect switches on. Transport blobs carry no
 * version byte and go straight to the ChaCha20-Poly1305 helper. Passphrase derivation stands apart
 * and touches no instance state.
 */
using System.Security.Cryptography;
using System.Text;
using SelveFen.Core.Abstractions;

namespace SelveFen.Core.Vault;

/// <summary>
/// Stores and protects secrets in the local vault.
///
/// A single random 256-bit <b>master key</b> is generated on first use and persisted through the
/// injected <see cref="IKeyProtector"/>. Every secret is then
/// encrypted with an authenticated cipher keyed by that master key.
///
/// AES-256-GCM (authenticated, hardware-accelerated on most machines) is the preferred AEAD because
/// it is FIPS-approved and has fast hardware support. When AES-GCM is not available the vault uses
/// ChaCha20-Poly1305; the blob format records which AEAD was used. All randomness is
/// <see cref="RandomNumberGenerator"/>.
///
/// The master key only ever lives on disk inside protected ciphertext. Callers never handle raw
/// key bytes unless they explicitly ask for them via <see cref="GetMasterKey"/>.
/// </summary>
public sealed class VaultService
{
    /// <summary>Length in bytes of the vault master key (256 bits).</summary>
    public const int MasterKeyLength = 32;

    /// <summary>
    /// Wraps the master key before it is written and unwraps it after it is read; the key file
    /// holds only its output.
    /// </summary>
    private readonly IKeyProtector _keyProtector;
    private readonly string _masterKeyPath;

    // Lazily loaded and cached for the lifetime of the service. Never logged or surfaced.
    private byte[]? _masterKeyCache;

    /// <summary>
    /// Only stores its arguments. No file is touched until the first key request, so a bad path
    /// surfaces then rather than here.
    /// </summary>
    public VaultService(IKeyProtector keyProtector, string masterKeyPath)
    {
        _keyProtector = keyProtector ?? throw new ArgumentNullException(nameof(keyProtector));
        _masterKeyPath = masterKeyPath ?? throw new ArgumentNullException(nameof(masterKeyPath));
    }

    /// <summary>True when AES-GCM is supported by the current OS/runtime. Callers may log this.</summary>
    public static bool AesGcmAvailable => AesGcm.IsSupported;

    /// <summary>
    /// Returns the master key, generating and persisting a fresh one if none exists yet.
    /// The returned bytes are the live key — do not mutate or persist them separately.
    /// </summary>
    public byte[] GetMasterKey()
    {
        // Once set, the cache is returned as the same array every time, so later changes to the
        // key file are not seen by this instance.
        if (_masterKeyCache is not null)
        {
            return _masterKeyCache;
        }

        // A missing file is treated as first use and a new key is generated. Blobs protected under
        // a key file that has since been deleted therefore cannot be read again.
        if (!File.Exists(_masterKeyPath))
        {
            var fresh = RandomNumberGenerator.GetBytes(MasterKeyLength);
            var dir = Path.GetDirectoryName(_masterKeyPath);
            // A bare file name has no directory part, so directory creation is skipped and the
            // file is written relative to the current directory.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The key is cached only after the write returns, so a failed write leaves no key
            // cached and the next call generates a different random key.
            File.WriteAllBytes(_masterKeyPath, _keyProtector.Protect(fresh));
            _masterKeyCache = fresh;
            return fresh;
        }

        var protectedKey = File.ReadAllBytes(_masterKeyPath);
        var key = _keyProtector.Unprotect(protectedKey);
        // Only the length of the unwrapped result is checked; for example, a 16-byte result is
        // rejected even though unwrapping itself succeeded.
        if (key.Length != MasterKeyLength)
        {
            throw new InvalidDataException("Master key corrupt: unexpected length.");
        }
        _masterKeyCache = key;
        return key;
    }

    /// <summary>
    /// Encrypts a secret blob. Output layout:
    /// <c>[1:formatVersion][12:nonce][16:tag][...:ciphertext]</c> for AES-GCM (v1), or for ChaCha
    /// <c>[1:formatVersion][12:nonce][...:ciphertext+tag]</c> (v2).
    /// Empty plaintext is permitted and yields an empty (but still authenticated) blob body.
    /// </summary>
    public byte[] Protect(byte[] plain)
    {
        // A null input is encrypted as empty, so Unprotect later returns an empty array rather
        // than null.
        plain ??= Array.Empty<byte>();
        var key = GetMasterKey();

        // The choice is made on each call, so the version byte written depends on the machine
        // doing the encryption.
        if (AesGcmAvailable)
        {
            // A fresh random nonce on every call keeps two encryptions under the one master key
            // from sharing a nonce, even for identical plaintexts.
            var nonce = RandomNumberGenerator.GetBytes(12); // GCM standard nonce size
            var cipherBody = new byte[plain.Length];
            var tag = new byte[16]; // GCM standard tag size
            // The second argument fixes the tag size at 16 bytes, matching the tag buffer above
            // and the 16 bytes Unprotect reads back.
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, plain, cipherBody, tag);
            // For a 5-byte secret the v1 blob is 1 + 12 + 16 + 5 = 34 bytes.
            return Concat(new byte[] { 1 }, nonce, tag, cipherBody);
        }
        else
        {
            var nonce = RandomNumberGenerator.GetBytes(12); // ChaCha20-Poly1305 nonce is 12 bytes
            // No associated data is bound. The helper's output already holds the nonce, so only
            // the version byte is prefixed.
            var sealedBlob = Crypto.ChaCha20Poly1305.Encrypt(key, nonce, Array.Empty<byte>(), plain);
            // sealedBlob = nonce(12) + ciphertext + tag(16)
            return Concat(new byte[] { 2 }, sealedBlob);
        }
    }

    /// <summary>Reverses <see cref="Protect"/>. Throws on tampering or version mismatch.</summary>
    public byte[] Unprotect(byte[] blob)
    {
        if (blob is null || blob.Length < 1)
        {
            throw new InvalidDataException("Empty blob.");
        }

        var key = GetMasterKey();
        // The first byte selects the layout, and the rest of the blob is read at fixed offsets for
        // that version.
        var version = blob[0];

        switch (version)
        {
            case 1:
            {
                // A v1 blob written where AES-GCM exists cannot be read on a machine without it;
                // there is no fallback to another cipher.
                if (!AesGcmAvailable)
                {
                    throw new PlatformNotSupportedException("AES-GCM not available to decrypt v1 blob.");
                }
                // [1 version][12 nonce][16 tag][ciphertext]
                var nonce = blob.AsSpan(1, 12).ToArray();
                // Offsets follow the v1 layout: nonce at bytes 1 to 12, tag at 13 to 28,
                // ciphertext from 29. A 29-byte blob therefore decrypts to an empty secret.
                var tag = blob.AsSpan(13, 16).ToArray();
                var cipherBody = blob.AsSpan(29).ToArray();
                var plain = new byte[cipherBody.Length];
                using var aes = new AesGcm(key, 16);
                // Decrypt checks the tag and throws if the nonce, tag or ciphertext was altered,
                // so plain is returned only after authentication.
                aes.Decrypt(nonce, cipherBody, tag, plain);
                return plain;
            }
            case 2:
            {
                // [1 version][12 nonce][ciphertext+16 tag]
                var combined = blob.AsSpan(1).ToArray();
                // Everything after the version byte, nonce included, goes to the helper, mirroring
                // what Protect appended.
                return Crypto.ChaCha20Poly1305.Decrypt(key, Array.Empty<byte>(), combined);
            }
            // Protect never writes this version. Here the MAC over the first 16 bytes plus the
            // ciphertext is checked before any decryption.
            case 3:
            {
                // AES-CBC with HMAC-SHA256: [1 version][16 iv][32 mac][ciphertext]
                var iv = blob.AsSpan(1, 16).ToArray();
                var mac = blob.AsSpan(17, MasterKeyLength).ToArray();
                var ciphertext = blob.Length > 49 ? blob.AsSpan(49).ToArray() : Array.Empty<byte>();
                using var hmac = new HMACSHA256(key);
                var expected = hmac.ComputeHash(Concat(iv, ciphertext));
                // The comparison takes the same time wherever the bytes differ, and decryption is
                // reached only if all 32 bytes match.
                if (!CryptographicOperations.FixedTimeEquals(expected, mac))
                {
                    throw new CryptographicException("HMAC verification failed.");
                }
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using var dec = aes.CreateDecryptor(key, iv);
                return dec.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            }
            default:
                // Any other first byte, including 0, is rejected before any cipher runs.
                throw new InvalidDataException($"Unknown vault format version {blob[0]}.");
        }
    }

    /// <summary>String round-trip helper. The protected output is Base64 text.</summary>
    public string ProtectString(string text)
        => Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(text ?? string.Empty)));

    /// <summary>
    /// Expects Base64 produced by ProtectString; invalid Base64 throws before the vault key is
    /// fetched. Bytes that are not valid UTF-8 decode with replacement characters.
    /// </summary>
    public string UnprotectString(string cipher)
        => Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(cipher)));

    /// <summary>
    /// Transport protection: encrypts data with the vault master key using ChaCha20-Poly1305
    /// and a fresh random nonce.
    /// </summary>
    public byte[] ProtectTransport(byte[] plain)
    {
        // Transport output has no version byte, so it must be read back with UnprotectTransport,
        // not Unprotect.
        var key = GetMasterKey();
        var nonce = RandomNumberGenerator.GetBytes(12);
        return Crypto.ChaCha20Poly1305.Encrypt(key, nonce, Array.Empty<byte>(), plain ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Passes the whole blob through and relies on the helper to split off the nonce at the front
    /// of ProtectTransport's output.
    /// </summary>
    public byte[] UnprotectTransport(byte[] blob)
    {
        var key = GetMasterKey();
        return Crypto.ChaCha20Poly1305.Decrypt(key, Array.Empty<byte>(), blob);
    }

    /// <summary>
    /// Low-level helper that derives a 32-byte key from a passphrase via PBKDF2-SHA512.
    /// Exposed as <c>public static</c> so callers with their own salt management can build
    /// a separate vault instance. Note: this is NOT what <see cref="Protect"/> uses — the master key
    /// is stored through the key protector.
    ///
    /// Returns: (key, salt). If <paramref name="salt"/> is null a fresh random 16-byte salt is used.
    /// </summary>
    public static (byte[] Key, byte[] Salt) DeriveKeyFromPassphrase(string passphrase, byte[]? salt = null, int iterations = 600_000)
    {
        // The salt is returned with the key so a caller can store it and pass it back. The same
        // passphrase, salt and iteration count always yield the same 32 bytes.
        salt ??= RandomNumberGenerator.GetBytes(16);
        // PBKDF2-SHA512, 600k iterations by default, 256-bit output.
        using var pbkdf = new Rfc2898DeriveBytes(passphrase, salt, iterations, HashAlgorithmName.SHA512);
        // Returns a newly derived key on each call and leaves the vault's own master key
        // untouched.
        return (pbkdf.GetBytes(MasterKeyLength), salt);
    }

    private static byte[] Concat(params byte[][] parts)
    {
        // Lengths are summed first so the result is allocated once; parts are then copied in
        // argument order.
        var total = parts.Sum(p => p.Length);
        var result = new byte[total];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }
}
