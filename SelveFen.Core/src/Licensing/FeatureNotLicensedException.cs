/*
 * Carries the refused feature, the tier it needs and the tier in force, and builds its message
 * from those same three values. The two-argument form fills CurrentTier with Free whatever tier is
 * actually active. A handler can read RequiredTier to decide which upgrade to offer.
 */
namespace SelveFen.Core.Licensing;

/// <summary>
/// Thrown by <see cref="FeatureGate.Require"/> when gated code runs on a licence tier that is
/// below the feature's minimum. Carries enough detail for a UI to say "upgrade to X".
/// </summary>
public sealed class FeatureNotLicensedException : Exception
{
    /// <summary>
    /// Initializes the exception with the feature, the required tier, and the current tier.
    /// </summary>
    public FeatureNotLicensedException(Feature feature, LicenseTier requiredTier, LicenseTier currentTier)
        : base($"'{feature}' requires the {requiredTier} tier of SelveFen (current tier: {currentTier}).")
    {
        // Set once here and read-only afterwards, so these properties always match the values
        // shown in the message text.
        Feature = feature;
        RequiredTier = requiredTier;
        CurrentTier = currentTier;
    }

    /// <summary>
    /// Two-tier constructor for callers that do not know the current tier; it records
    /// <see cref="LicenseTier.Free"/> as the current tier.
    /// </summary>
    public FeatureNotLicensedException(Feature feature, LicenseTier requiredTier)
        : this(feature, requiredTier, LicenseTier.Free)
    {
    }

    /// <summary>
    /// Gets the gated feature that was requested.
    /// </summary>
    public Feature Feature { get; }

    /// <summary>
    /// Gets the minimum tier that would unlock the feature.
    /// </summary>
    public LicenseTier RequiredTier { get; }

    /// <summary>
    /// Gets the tier the request was made under.
    /// </summary>
    public LicenseTier CurrentTier { get; }
}
