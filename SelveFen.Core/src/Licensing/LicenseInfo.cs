namespace SelveFen.Core.Licensing;

/// <summary>The claims of a license: tier, licensee, license id and issue time.</summary>
public sealed record LicenseInfo(LicenseTier Tier, string Licensee, string LicenseId, DateTimeOffset IssuedUtc)
{
	/// <summary>The free tier with no licensee.</summary>
	public static LicenseInfo Free { get; } = new LicenseInfo(LicenseTier.Free, string.Empty, string.Empty, DateTimeOffset.MinValue);
}
