using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveFen.Core.Licensing;

/// <summary>
/// Signs a license payload with a private key and wraps it in the license file envelope.
/// Generates fresh keypairs for a new public key or tests.
/// </summary>
public static class LicenseIssuer
{
	static readonly JsonSerializerOptions FileJsonOptions = new() { WriteIndented = true };

	/// <summary>
	/// Signs the canonical payload built from <paramref name="info"/> and returns the indented license file JSON.
	/// </summary>
	/// <param name="info">Tier, licensee, <c>licenseId</c> and <c>issuedUtc</c> for the file.</param>
	/// <param name="privateKeyPem">ECDSA P-256 (or other ECDsa) PRIVATE KEY in PKCS#8 <c>BEGIN PRIVATE KEY</c> PEM.</param>
	public static string Issue(LicenseInfo info, string privateKeyPem)
	{
		ArgumentNullException.ThrowIfNull(info);
		ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);
		var payload = LicenseCanonical.ToPayload(info);
		var canonical = LicenseCanonical.ToCanonicalBytes(payload);
		using var key = ECDsa.Create();
		key.ImportFromPem(privateKeyPem.AsSpan());
		var sig = key.SignData(canonical, HashAlgorithmName.SHA256);
		var wrapped = new LicenseFileDto
		{
			License = payload,
			Signature = Convert.ToBase64String(sig)
		};
		return JsonSerializer.Serialize(wrapped, FileJsonOptions);
	}

	/// <summary>Fresh ECDsa P-256 keypair in PEM (SPKI public, PKCS#8 private).</summary>
	public static (string PublicKeyPem, string PrivateKeyPem) CreateKeyPair()
	{
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		var pub = key.ExportSubjectPublicKeyInfoPem();
		var priv = key.ExportPkcs8PrivateKeyPem();
		return (pub, priv);
	}
}
