/*
 * Tests the vault's blob formats (v1 AES-GCM, v2 ChaCha20-Poly1305, transport), their rejection of
 * tampered or unknown blobs, the persisted master key, and the ChaCha20-Poly1305 helper against
 * the runtime's own implementation.
 */
using System.Security.Cryptography;
using System.Text;
using SelveFen.Core.Vault;
using CoreChaCha = SelveFen.Core.Crypto.ChaCha20Poly1305;

namespace SelveFen.Tests;

public sealed class VaultTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-vault-" + Guid.NewGuid().ToString("N"));
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("hello");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private string KeyPath => Path.Combine(_dir, "keys", "master.key");

    private VaultService NewVault() => new(new FileKeyProtector(), KeyPath);

    /// <summary>
    /// Builds a v2 blob by hand: version byte 2, then the ChaCha20-Poly1305 output of nonce,
    /// ciphertext and tag, using the vault's master key.
    /// </summary>
    private static byte[] ProtectV2(VaultService vault, byte[] plain) =>
        new byte[] { 2 }.Concat(CoreChaCha.Encrypt(vault.GetMasterKey(), RandomNumberGenerator.GetBytes(12), Array.Empty<byte>(), plain)).ToArray();

    [Fact]
    public void Protect_WritesV1Blob_ThatAFreshVaultOnTheSameKeyFileReads()
    {
        var blob = NewVault().Protect(Secret);

        Assert.Equal(1, blob[0]);
        // The v1 layout is 1 version byte, a 12-byte nonce, a 16-byte tag and ciphertext as long
        // as the plaintext. For "hello" that is 1 + 12 + 16 + 5 = 34.
        Assert.Equal(1 + 12 + 16 + Secret.Length, blob.Length);
        // A second vault reading the same key file decrypts the blob, which proves the master key
        // is persisted rather than regenerated.
        Assert.Equal(Secret, NewVault().Unprotect(blob));
        Assert.Equal("pässword", NewVault().UnprotectString(NewVault().ProtectString("pässword")));
    }

    [Fact]
    public void Unprotect_ReadsV2ChaChaBlob()
    {
        var vault = NewVault();
        Assert.Equal(Secret, vault.Unprotect(ProtectV2(vault, Secret)));
    }

    [Fact]
    public void Transport_RoundTrips()
    {
        var vault = NewVault();
        var plain = RandomNumberGenerator.GetBytes(200);
        Assert.Equal(plain, NewVault().UnprotectTransport(vault.ProtectTransport(plain)));
    }

    [Theory]
    [InlineData("v1", 5)]
    [InlineData("v1", -1)]
    [InlineData("v2", 3)]
    [InlineData("v2", -1)]
    [InlineData("transport", 0)]
    [InlineData("transport", -1)]
    public void TamperedBlob_Throws(string kind, int index)
    {
        var vault = NewVault();
        var blob = kind switch
        {
            "v1" => vault.Protect(Secret),
            "v2" => ProtectV2(vault, Secret),
            _ => vault.ProtectTransport(Secret),
        };
        // Flips one bit. Index -1 means the last byte, the end of the tag; index 5 (v1) and 3 (v2)
        // fall inside the nonce.
        blob[index < 0 ? blob.Length - 1 : index] ^= 0x01;

        // Any exception type passes; only a silent successful decrypt fails the test.
        Assert.ThrowsAny<Exception>(() => kind == "transport" ? vault.UnprotectTransport(blob) : vault.Unprotect(blob));
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 0, 1, 2 })]
    [InlineData(new byte[] { 9, 1, 2 })]
    public void Unprotect_EmptyOrUnknownVersion_Throws(byte[] blob) =>
        Assert.Throws<InvalidDataException>(() => NewVault().Unprotect(blob));

    /// <summary>
    /// A 16-byte key file already exists, so the vault must reject it instead of using or replacing
    /// it. The Protect call is what triggers loading it.
    /// </summary>
    [Fact]
    public void GetMasterKey_WrongLengthKeyFile_Throws()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, new byte[16]);
        Assert.Throws<InvalidDataException>(() => NewVault().Protect(Secret));
    }

    [Fact]
    public void ChaCha20Poly1305_MatchesRuntimeImplementation()
    {
        // Asserted rather than skipped, so this test fails where the runtime has no
        // ChaCha20-Poly1305.
        Assert.True(ChaCha20Poly1305.IsSupported);
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var aad = RandomNumberGenerator.GetBytes(12);
        // 150 = 64 + 64 + 22, so the last keystream block is only partly used.
        var plain = RandomNumberGenerator.GetBytes(150); // spans three ChaCha20 blocks
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var bcl = new ChaCha20Poly1305(key)) bcl.Encrypt(nonce, plain, cipher, tag, aad);

        var blob = CoreChaCha.Encrypt(key, nonce, aad, plain);

        // The helper's output must be nonce, then ciphertext, then tag, byte for byte what the
        // runtime produces.
        Assert.Equal(nonce.Concat(cipher).Concat(tag).ToArray(), blob);
        // Decrypt takes no nonce argument; it reads it back from the first 12 bytes of the blob.
        Assert.Equal(plain, CoreChaCha.Decrypt(key, aad, blob));
    }
}
