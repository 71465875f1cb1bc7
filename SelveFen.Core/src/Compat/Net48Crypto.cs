/*
 * .NET Framework 4.8 only: what the Core calls and neither the framework nor Polyfill has. AesGcm
 * reports itself unsupported, so VaultService takes its ChaCha20-Poly1305 branch. ImportFromPem
 * reads the SPKI P-256 public-key PEM that LicenseService verifies with.
 */
namespace System.Security.Cryptography;

/// <summary>
/// Constructing it always throws, so callers must test IsSupported first; Encrypt and Decrypt throw
/// as well, and Dispose does nothing.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    public static bool IsSupported => false;

    public AesGcm(byte[] key, int tagSizeInBytes) =>
        throw new PlatformNotSupportedException("AES-GCM is not available on .NET Framework.");

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag) =>
        throw new PlatformNotSupportedException();

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext) =>
        throw new PlatformNotSupportedException();

    public void Dispose()
    {
    }
}

internal static class EcdsaPemExtensions
{
    // SEQUENCE { SEQUENCE { id-ecPublicKey, prime256v1 }, BIT STRING (uncompressed point) }.
    private static readonly byte[] P256SpkiPrefix =
    {
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
        0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
    };

    /// <summary>
    /// Takes the first BEGIN marker and the first END marker after it, and ignores any text outside
    /// them; Convert.FromBase64String skips the line breaks inside the Base64 as white space.
    /// </summary>
    public static void ImportFromPem(this ECDsa key, ReadOnlySpan<char> input)
    {
        const string begin = "-----BEGIN PUBLIC KEY-----";
        const string end = "-----END PUBLIC KEY-----";
        var text = input.ToString();
        var start = text.IndexOf(begin, StringComparison.Ordinal);
        var stop = start < 0 ? -1 : text.IndexOf(end, start, StringComparison.Ordinal);
        if (start < 0 || stop < 0)
            throw new ArgumentException("No PUBLIC KEY PEM block was found.", nameof(input));

        var der = Convert.FromBase64String(text.Substring(start + begin.Length, stop - start - begin.Length));
        // The DER must be exactly the prefix plus 64 bytes for two 32-byte coordinates, so any
        // other length or prefix, such as a compressed point or another curve, is refused.
        if (der.Length != P256SpkiPrefix.Length + 64 || !der.Take(P256SpkiPrefix.Length).SequenceEqual(P256SpkiPrefix))
            throw new CryptographicException("The PEM does not hold an uncompressed P-256 public key.");

        // The first 32 bytes after the prefix become X and the remaining 32 become Y.
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = der.Skip(P256SpkiPrefix.Length).Take(32).ToArray(),
                Y = der.Skip(P256SpkiPrefix.Length + 32).ToArray(),
            },
        });
    }
}
