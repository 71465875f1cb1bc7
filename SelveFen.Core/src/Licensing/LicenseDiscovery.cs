using System.IO;
using System.Text.Json;

namespace SelveFen.Core.Licensing;

/// <summary>
/// Finds candidate license files in folders without applying an entitlement. Each candidate is
/// verified by the given <see cref="LicenseService"/>. A candidate is a <c>*.lic</c> file or a
/// <c>*.json</c> file whose name contains "license", so unrelated JSON is not admitted.
/// </summary>
public static class LicenseDiscovery
{
	/// <summary>Maximum candidate file size considered for discovery.</summary>
	public const long MaxCandidateBytes = 262_144;

	/// <summary>Canonical license file extension.</summary>
	public const string LicenseExtension = ".lic";

	/// <summary>True when <paramref name="fileName"/> looks like a license file name (not certificates / random JSON).</summary>
	public static bool IsLicenseFileName(string fileName)
	{
		ArgumentNullException.ThrowIfNull(fileName);
		var ext = Path.GetExtension(fileName);
		if (ext.Equals(LicenseExtension, StringComparison.OrdinalIgnoreCase))
			return true;
		if (!ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
			return false;
		var stem = Path.GetFileNameWithoutExtension(fileName);
		return stem.Contains("license", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// True if <paramref name="json"/> parses as license <b>file</b> shape: a <c>license</c> object with a
	/// known tier and a readable issue date, plus a non-empty signature. The signature is not verified.
	/// </summary>
	public static bool TryParseLicensePayload(string json, out LicenseInfo info)
	{
		info = LicenseInfo.Free;
		if (string.IsNullOrWhiteSpace(json))
			return false;
		LicenseFileDto? dto;
		try
		{
			dto = JsonSerializer.Deserialize<LicenseFileDto>(json);
		}
		catch (JsonException)
		{
			return false;
		}
		if (dto?.License is null || string.IsNullOrWhiteSpace(dto.Signature))
			return false;
		return LicenseCanonical.TryToInfo(dto.License, out info);
	}

	/// <summary>
	/// Enumerates <c>*.lic</c> (and license-named <c>*.json</c>) files directly under each of
	/// <paramref name="folders"/>, in case-insensitive name order. Files over
	/// <see cref="MaxCandidateBytes"/>, unreadable files and files without license file shape are
	/// skipped; every remaining candidate is verified with <paramref name="verifier"/>.
	/// </summary>
	public static IReadOnlyList<LicenseCandidate> FindCandidates(
		IEnumerable<string> folders,
		LicenseService verifier)
	{
		ArgumentNullException.ThrowIfNull(folders);
		ArgumentNullException.ThrowIfNull(verifier);
		var list = new List<LicenseCandidate>();
		foreach (var folder in folders)
		{
			if (string.IsNullOrWhiteSpace(folder))
				continue;

			if (!Directory.Exists(folder))
				continue;
			string[] paths;
			try
			{
				paths = Directory.GetFiles(folder);
			}
			catch (Exception)
			{
				continue;
			}
			Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
			foreach (var path in paths)
			{
				var name = Path.GetFileName(path);
				if (!IsLicenseFileName(name))
					continue;
				string text;
				try
				{
					var fi = new FileInfo(path);
					if (fi.Length > MaxCandidateBytes)
						continue;
					text = File.ReadAllText(path);
				}
				catch (Exception)
				{
					continue;
				}
				if (!TryParseLicensePayload(text, out _))
					continue;
				list.Add(new LicenseCandidate(path, verifier.Parse(text)));
			}
		}
		return list;
	}

	/// <summary>
	/// Picks the preferred candidate: the first valid one in folder order; otherwise the first
	/// candidate overall. Returns null when <paramref name="candidates"/> is empty.
	/// </summary>
	public static LicenseCandidate? PreferredCandidate(IReadOnlyList<LicenseCandidate> candidates)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		foreach (var c in candidates)
		{
			if (c.State.IsValid)
				return c;
		}
		if (candidates.Count == 0)
			return null;
		return candidates[0];
	}
}
