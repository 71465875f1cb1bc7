/*
 * Maps each Feature to the lowest LicenseTier that unlocks it, and compares that tier against one
 * read through a delegate on every check. All constructors end up in the delegate form: a
 * LicenseState is read through EffectiveTier, while a fixed tier and the parameterless form
 * capture a constant. IsEnabled answers with a bool for optional paths, and Require throws
 * FeatureNotLicensedException. Both go through MinimumTier, so an unrecognised Feature throws from
 * either.
 */
namespace SelveFen.Core.Licensing;

/// <summary>
/// Decides which <see cref="Feature"/> values are available on the current <see cref="LicenseTier"/>
/// and gets feature code to ask (<see cref="IsEnabled"/>) or fail fast (<see cref="Require"/>), so
/// tiers are enforced in one place.
/// </summary>
/// <remarks>
/// <para>
/// The required tier is resolved from the <see cref="LicenseTier"/> enum ordering
/// ( <see cref="LicenseTier.Free"/> &lt; <see cref="LicenseTier.Pro"/> &lt; <see cref="LicenseTier.Total"/>):
/// a feature is enabled when <c>CurrentTier &gt;= MinimumTier(feature)</c>.
/// </para>
/// </remarks>
public sealed class FeatureGate
{
    /// <summary>
    /// Invoked on every CurrentTier read, so each IsEnabled or Require call asks it afresh.
    /// </summary>
    private readonly Func<LicenseTier> _tierProvider;

    /// <summary>
    /// Initializes a gate that reads the tier from <paramref name="tierProvider"/> each time a check
    /// runs, so the gate reflects the licence state at call time rather than a snapshot taken when
    /// the gate was constructed.
    /// </summary>
    public FeatureGate(Func<LicenseTier> tierProvider)
    {
        _tierProvider = tierProvider ?? throw new ArgumentNullException(nameof(tierProvider));
    }

    /// <summary>
    /// Initializes a gate that reads <see cref="LicenseState.EffectiveTier"/> at check time, so
    /// checks pick up changes without the gate keeping its own state snapshot.
    /// </summary>
    public FeatureGate(LicenseState state)
        : this(FromState(state))
    {
    }

    /// <summary>
    /// Initializes a gate that uses a fixed <paramref name="tier"/>, for tests, seeding, and hosts
    /// that resolve the tier once up front.
    /// </summary>
    public FeatureGate(LicenseTier tier)
        : this(() => tier)
    {
    }

    /// <summary>
    /// Initializes a Free-tier gate that enables no Pro or Total features.
    /// </summary>
    public FeatureGate()
        : this(() => LicenseTier.Free)
    {
    }

    private static Func<LicenseTier> FromState(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The lambda captures the state object rather than its tier, so later changes to
        // EffectiveTier are seen.
        return () => state.EffectiveTier;
    }

    /// <summary>
    /// Gets the tier this gate is currently evaluating against, resolved live on each call.
    /// </summary>
    public LicenseTier CurrentTier => _tierProvider();

    /// <summary>
    /// Returns the lowest <see cref="LicenseTier"/> that unlocks <paramref name="feature"/>, so a UI
    /// can say "upgrade to Pro" before a locked action is attempted.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="feature"/> is not a known value.</exception>
    public LicenseTier MinimumTier(Feature feature) => feature switch
    {
        Feature.TrackerListAutoUpdate => LicenseTier.Pro,
        Feature.DeepCleanScheduling => LicenseTier.Pro,
        Feature.DedupeRemoval => LicenseTier.Pro,
        Feature.RestoreCenter => LicenseTier.Pro,
        Feature.FullRansomwareGuard => LicenseTier.Pro,
        Feature.CustomWatchFolders => LicenseTier.Pro,
        Feature.RepairModule => LicenseTier.Pro,
        Feature.AppUpdater => LicenseTier.Pro,
        Feature.SecureShredder => LicenseTier.Pro,
        Feature.BreachCheck => LicenseTier.Pro,
        Feature.VpnWizard => LicenseTier.Total,
        Feature.DriverUpdater => LicenseTier.Total,
        // Unknown flag values fail loudly instead of silently enabling the feature.
        _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, "Unknown feature."),
    };

    /// <summary>
    /// Gets whether <paramref name="feature"/> is available on the current tier, i.e.
    /// <c>CurrentTier &gt;= MinimumTier(feature)</c>.
    /// </summary>
    public bool IsEnabled(Feature feature) => CurrentTier >= MinimumTier(feature);

    /// <summary>
    /// Throws when <paramref name="feature"/> is unavailable on the current tier. Gated code should
    /// call this first so the enforcement point is always the same.
    /// </summary>
    /// <exception cref="FeatureNotLicensedException">The current tier is below the feature's minimum.</exception>
    public void Require(Feature feature)
    {
        // Example: on Pro, asking for VpnWizard gives a required tier of Total. Pro is below Total
        // in enum order, so the call throws with both tiers recorded.
        var required = MinimumTier(feature);
        // Read once into a local, so the tier that is compared is the same tier placed in the
        // exception, even if the provider would answer differently on a second call.
        var current = CurrentTier;
        if (current < required)
        {
            throw new FeatureNotLicensedException(feature, required, current);
        }
    }
}
