using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveFen.Core.Licensing;

/// <summary>
/// The signed license payload. The property order fixes the key order of the canonical JSON:
/// <c>tier</c>, <c>licensee</c>, <c>licenseId</c>, <c>issuedUtc</c>.
/// </summary>
internal sealed class LicensePayloadDto
{
	/// <summary>Claim #1 of 4 (<c>tier</c>, <c>Tier.ToString()</c>).</summary>
	[JsonPropertyOrder(0)]
	[JsonPropertyName("tier")]
	public string Tier { get; set; } = "";

	/// <summary>Claim #2 of 4: the licensed user.</summary>
	[JsonPropertyOrder(1)]
	[JsonPropertyName("licensee")]
	public string Licensee { get; set; } = "";

	/// <summary>Claim #3 of 4: the stable license id.</summary>
	[JsonPropertyOrder(2)]
	[JsonPropertyName("licenseId")]
	public string LicenseId { get; set; } = "";

	/// <summary>Claim #4 of 4: issue timestamp, ISO 8601 round-trip (<c>"o"</c>).</summary>
	[JsonPropertyOrder(3)]
	[JsonPropertyName("issuedUtc")]
	public string IssuedUtc { get; set; } = "";
}

/// <summary>
/// The license file: the payload plus the base64 signature over the payload's canonical JSON.
/// </summary>
internal sealed class LicenseFileDto
{
	[JsonPropertyOrder(0)]
	[JsonPropertyName("license")]
	public LicensePayloadDto? License { get; set; }

	[JsonPropertyOrder(1)]
	[JsonPropertyName("signature")]
	public string? Signature { get; set; }
}

/// <summary>
/// Builds the canonical payload and its UTF-8 bytes, which are what is signed and verified
/// (never the received text).
/// </summary>
internal static class LicenseCanonical
{
	/// <summary>Builds the canonical <c>license</c> payload from <paramref name="info"/>.</summary>
	public static LicensePayloadDto ToPayload(LicenseInfo info)
	{
		return new LicensePayloadDto
		{
			Tier = info.Tier.ToString(),
			Licensee = info.Licensee ?? string.Empty,
			LicenseId = info.LicenseId ?? string.Empty,
			IssuedUtc = info.IssuedUtc.ToString("o", CultureInfo.InvariantCulture)
		};
	}

	/// <summary>UTF-8 JSON of <c>{"tier","licensee","licenseId","issuedUtc"}</c> in that <b>key order</b>.</summary>
	public static byte[] ToCanonicalBytes(LicensePayloadDto payload)
	{
		return JsonSerializer.SerializeToUtf8Bytes(payload);
	}

	/// <summary>
	/// Reconstructs <see cref="LicenseInfo"/> from the payload. Returns false when the tier
	/// is not a defined enum value or the timestamp is not readable. The signature is not checked.
	/// </summary>
	public static bool TryToInfo(LicensePayloadDto payload, out LicenseInfo info)
	{
		info = LicenseInfo.Free;
		if (!Enum.TryParse<LicenseTier>(payload.Tier, ignoreCase: false, out var tier) || !Enum.IsDefined(tier))
			return false;
		if (!DateTimeOffset.TryParse(
				payload.IssuedUtc,
				CultureInfo.InvariantCulture,
				DateTimeStyles.None,
				out var issued))
			return false;
		info = new LicenseInfo(tier, payload.Licensee ?? string.Empty, payload.LicenseId ?? string.Empty, issued);
		return true;
	}
}
