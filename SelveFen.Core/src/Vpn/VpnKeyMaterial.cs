/*
 * Creates fresh device keys: Create asks the X25519 helper for a key pair, fills a 32-byte
 * preshared key from the system cryptographic random generator, and returns all three
 * Base64-encoded; every call yields new, unrelated keys.
 */
using System.Security.Cryptography;
using SelveFen.Core.Crypto;

namespace SelveFen.Core.Vpn;

/// <summary>
/// <para><b>Key handling:</b> the private key stays on this device. SelveFen places it in
/// the WireGuard profile; the user's own official WireGuard client uses that profile to run the tunnel.</para>
/// </summary>
/// <param name="PrivateKeyBase64">This device's X25519 private key (never uploaded anywhere).</param>
/// <param name="PublicKeyBase64">This device's public key. Handed to the sovereign server so it accepts the connection.</param>
public sealed record VpnKeyMaterial(string PrivateKeyBase64, string PublicKeyBase64, string PresharedKeyBase64)
{
    public static VpnKeyMaterial Create()
    {
        X25519.KeyPair(out var privateKey, out var publicKey);
        // 32 random bytes encode to 44 Base64 characters ending in one '='.
        var preshared = new byte[32]; RandomNumberGenerator.Fill(preshared);
        return new VpnKeyMaterial(Convert.ToBase64String(privateKey), Convert.ToBase64String(publicKey), Convert.ToBase64String(preshared));
    }
}
