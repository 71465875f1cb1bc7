using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveFen.Core.Licensing;

/// <summary>
/// Loads and verifies an offline tiered license. Contains <b>no entitlement logic</b>:
/// <see cref="LicenseState.EffectiveTier"/> returns whatever tier the verified file claims.
/// A file that is unreadable, malformed, or carries a bad signature yields an invalid state,
/// whose effective tier is free.
/// </summary>
public sealed class LicenseService
{
	readonly string _publicKeyPem;

	/// <param name="publicKeyPem">PEM-encoded SPKI public key used to verify license signatures.</param>
	public LicenseService(string publicKeyPem)
	{
		_publicKeyPem = publicKeyPem ?? throw new ArgumentNullException(nameof(publicKeyPem));
	}

	/// <summary>Reads and verifies the license file at <paramref name="path"/>; free tier when missing or on any failure.</summary>
	public LicenseState Load(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		if (!File.Exists(path))
			return LicenseState.Free;
		try
		{
			return Parse(File.ReadAllText(path));
		}
		catch (Exception ex)
		{
			return LicenseState.Invalid(LicenseInfo.Free, "License file '" + path + "' could not be read: " + ex.Message);
		}
	}

	/// <summary>Verifies a license file's JSON content; free tier on any failure or malformed input.</summary>
	public LicenseState Parse(string json)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(json))
				return LicenseState.Invalid(LicenseInfo.Free, "License content is empty.");

			LicenseFileDto? dto;
			try
			{
				dto = JsonSerializer.Deserialize<LicenseFileDto>(json);
			}
			catch (JsonException ex)
			{
				return LicenseState.Invalid(LicenseInfo.Free, "License file is not valid license JSON: " + ex.Message);
			}
			if (dto?.License is null || string.IsNullOrWhiteSpace(dto.Signature))
				return LicenseState.Invalid(LicenseInfo.Free, "License file is missing its license payload or signature.");

			LicenseInfo info;
			if (!LicenseCanonical.TryToInfo(dto.License, out info))
				return LicenseState.Invalid(LicenseInfo.Free, "License payload has an unknown tier or an unreadable issue date.");

			byte[] sig;
			try
			{
				sig = Convert.FromBase64String(dto.Signature);
			}
			catch (FormatException)
			{
				return LicenseState.Invalid(info, "License signature is not valid base64.");
			}

			var canonical = LicenseCanonical.ToCanonicalBytes(dto.License);
			using var key = ECDsa.Create();
			key.ImportFromPem(_publicKeyPem.AsSpan());
			if (!key.VerifyData(canonical, sig, HashAlgorithmName.SHA256))
				return LicenseState.Invalid(info, "License signature verification failed.");
			return LicenseState.Valid(info);
		}
		catch (Exception ex)
		{
			return LicenseState.Invalid(LicenseInfo.Free, "License could not be verified: " + ex.Message);
		}
	}
}
