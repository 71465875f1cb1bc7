/*
 * Tests licence issue and verification with a key pair made in the test, tampered and malformed
 * licences, discovery's candidates and preferred pick, and the feature gate's tiers.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// One key pair is made for the whole class. The tuple names rename CreateKeyPair's
    /// PublicKeyPem and PrivateKeyPem elements.
    /// </summary>
    private static readonly (string Public, string Private) Keys = LicenseIssuer.CreateKeyPair();
    private static readonly LicenseInfo ProInfo =
        new(LicenseTier.Pro, "Ada Lovelace", "LIC-0001", new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// Each test instance gets its own folder, created in the constructor and deleted recursively
    /// in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-lic-" + Guid.NewGuid().ToString("N"));

    public LicensingTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Signs ProInfo with the class key, changing only the tier.
    /// </summary>
    private static string Issue(LicenseTier tier = LicenseTier.Pro) => LicenseIssuer.Issue(ProInfo with { Tier = tier }, Keys.Private);

    /// <summary>
    /// Creates any parent folders the name implies, so a name such as "a/a.lic" lands in a
    /// subfolder.
    /// </summary>
    private string Put(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void IssuedLicence_VerifiesWithItsPublicKey()
    {
        var state = new LicenseService(Keys.Public).Load(Put("selvefen.lic", Issue()));

        Assert.True(state.IsValid, state.Problem);
        Assert.Equal(ProInfo, state.Info);
        Assert.Equal(LicenseTier.Pro, state.EffectiveTier);
        // A path with no file behind it loads as the Free tier.
        Assert.Equal(LicenseTier.Free, new LicenseService(Keys.Public).Load(Path.Combine(_dir, "none.lic")).EffectiveTier);
    }

    /// <summary>
    /// Sets or replaces the top-level "signature" property and leaves the issued fields as they
    /// were.
    /// </summary>
    private static string WithSignature(string json, string signature)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(json)!;
        node["signature"] = signature;
        return node.ToJsonString();
    }

    [Theory]
    [InlineData("tier")]
    [InlineData("licensee")]
    [InlineData("otherKey")]
    [InlineData("badBase64")]
    [InlineData("unknownTier")]
    [InlineData("noSignature")]
    [InlineData("notJson")]
    public void TamperedOrMalformedLicence_IsInvalidAndFree(string change)
    {
        // Each case alters a signed field, signs with an unrelated key, breaks the signature's
        // encoding, names a tier that does not exist, empties the signature, or is not JSON at
        // all. Every case must end on Free with a problem text, and a gate built from that state
        // must deny a Pro feature.
        var json = Issue();
        json = change switch
        {
            "tier" => json.Replace("\"Pro\"", "\"Total\""),
            "licensee" => json.Replace("Ada Lovelace", "Ada Lovelacf"),
            "otherKey" => LicenseIssuer.Issue(ProInfo, LicenseIssuer.CreateKeyPair().PrivateKeyPem),
            "badBase64" => WithSignature(json, "not*base64"),
            "unknownTier" => json.Replace("\"Pro\"", "\"Gold\""),
            "noSignature" => WithSignature(json, ""),
            _ => "{ not json",
        };

        var state = new LicenseService(Keys.Public).Parse(json);

        Assert.False(state.IsValid);
        Assert.NotNull(state.Problem);
        Assert.Equal(LicenseTier.Free, state.EffectiveTier);
        Assert.False(new FeatureGate(state).IsEnabled(Feature.DedupeRemoval));
    }

    [Fact]
    public void Discovery_ListsLicenceFilesOnly_AndPrefersTheFirstValid()
    {
        var folderA = Path.Combine(_dir, "a");
        var folderB = Path.Combine(_dir, "b");
        // This file is issued as Total and then edited to Pro, so its signature no longer matches.
        var tampered = Put("a/a.lic", Issue(LicenseTier.Total).Replace("\"Total\"", "\"Pro\""));
        Put("a/settings.json", Issue());                  // JSON without "license" in its name
        Put("a/license-notes.json", "{\"license\":{}}");  // no licence shape
        var valid = Put("b/My-License.JSON", Issue());
        var verifier = new LicenseService(Keys.Public);

        // The empty entry and the missing folder are skipped without error. Candidates come back
        // in folder order, names and extensions match regardless of case, and an invalid .lic file
        // is still listed.
        var found = LicenseDiscovery.FindCandidates(new[] { folderA, "", Path.Combine(_dir, "none"), folderB }, verifier);

        Assert.Equal(new[] { tampered, valid }, found.Select(c => c.Path));
        // The first valid candidate wins over an earlier invalid one. A list holding only the
        // invalid one still yields it, and an empty list yields null.
        Assert.Equal(valid, LicenseDiscovery.PreferredCandidate(found)!.Path);
        Assert.Equal(tampered, LicenseDiscovery.PreferredCandidate(found.Take(1).ToList())!.Path);
        Assert.Null(LicenseDiscovery.PreferredCandidate(Array.Empty<LicenseCandidate>()));
    }

    [Theory]
    [InlineData(Feature.DedupeRemoval, LicenseTier.Free, false)]
    [InlineData(Feature.DedupeRemoval, LicenseTier.Pro, true)]
    [InlineData(Feature.FullRansomwareGuard, LicenseTier.Pro, true)]
    [InlineData(Feature.RepairModule, LicenseTier.Free, false)]
    [InlineData(Feature.VpnWizard, LicenseTier.Pro, false)]
    [InlineData(Feature.VpnWizard, LicenseTier.Total, true)]
    [InlineData(Feature.DriverUpdater, LicenseTier.Pro, false)]
    [InlineData(Feature.DriverUpdater, LicenseTier.Total, true)]
    [InlineData(Feature.BreachCheck, LicenseTier.Total, true)]
    public void FeatureGate_EnablesFeaturesFromTheirMinimumTier(Feature feature, LicenseTier tier, bool enabled)
    {
        var gate = new FeatureGate(tier);

        Assert.Equal(enabled, gate.IsEnabled(feature));
        var ex = Record.Exception(() => gate.Require(feature));
        if (enabled)
        {
            Assert.Null(ex);
        }
        else
        {
            var refused = Assert.IsType<FeatureNotLicensedException>(ex);
            // The refusal carries the feature, the gate's minimum tier for that feature and the
            // gate's current tier.
            Assert.Equal((feature, gate.MinimumTier(feature), tier), (refused.Feature, refused.RequiredTier, refused.CurrentTier));
        }
    }

    /// <summary>
    /// A value outside the declared features is rejected rather than read as disabled.
    /// </summary>
    [Fact]
    public void FeatureGate_UnknownFeature_Throws() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new FeatureGate(LicenseTier.Total).IsEnabled((Feature)999));
}
