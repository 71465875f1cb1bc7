namespace SelveFen.Core.Licensing;

/// <summary>The result of loading a license: its claims, whether it verified, and the problem if not.</summary>
public sealed record LicenseState(LicenseInfo Info, bool IsValid, string? Problem)
{
	/// <summary>The claimed tier when valid; the free tier otherwise.</summary>
	public LicenseTier EffectiveTier => IsValid ? Info.Tier : LicenseTier.Free;

	public static LicenseState Valid(LicenseInfo info) => new LicenseState(info, true, null);

	public static LicenseState Invalid(LicenseInfo info, string problem) => new LicenseState(info, false, problem);

	/// <summary>No license present: the free tier.</summary>
	public static LicenseState Free { get; } = new LicenseState(LicenseInfo.Free, true, null);
}
