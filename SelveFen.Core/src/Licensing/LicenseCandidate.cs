namespace SelveFen.Core.Licensing;

/// <summary>
/// A licence file found during discovery, paired with its parsed, unverified state.
/// </summary>
/// <param name="Path">The full path of the candidate file.</param>
/// <param name="State">The parsed state of the candidate file.</param>
public sealed record LicenseCandidate(string Path, LicenseState State)
{
    /// <summary>
    /// Gets the licence file's name without its directory, handy for log and UI summaries.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}
