/*
 * Builds every service the app uses, once, from fixed paths under the vault root, and wires core
 * services to Windows adapters. The constructor creates the vault folders and the ungated services
 * first. It then loads the license, and only after that builds the services that take a
 * FeatureGate, so each of those sees the loaded tier. ReloadLicense repeats that last step and
 * raises LicenseChanged afterwards, so listeners read the new gate and services. A ten-second
 * timer, started last, polls whichever ransomware guard is current, with a lock keeping polls from
 * overlapping.
 */
using SelveFen.Core.Abstractions;
using SelveFen.Core.Alerts;
using SelveFen.Core.Cleaning;
using SelveFen.Core.Licensing;
using SelveFen.Core.Privacy;
using SelveFen.Core.Quarantine;
using SelveFen.Core.Ransom;
using SelveFen.Core.Repair;
using SelveFen.Core.Scan;
using SelveFen.Core.Security;
using SelveFen.Core.Tracking;
using SelveFen.Core.Updates;
using SelveFen.Core.Vault;
using SelveFen.Core.Vpn;
using SelveFen.Platform.Windows;

namespace SelveFen.App;

/// <summary>
/// Composition root: the real core services with their real platform adapters.
/// Built once at startup.
/// </summary>
public sealed class AppComposition
{
    public string VaultRoot { get; } = WindowsPaths.VaultRoot;
    public string QuarantineDirectory { get; }
    public string HoldingRoot { get; }
    public string LicenseFilePath { get; }
    public string AlertLogPath { get; }
    public string SignaturesPath { get; }

    /// <summary>Downloads folder.</summary>
    public static string DownloadsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public VaultService Vault { get; }
    public SignatureSet Signatures { get; }
    public ScanEngine ScanEngine { get; }
    public QuarantineService Quarantine { get; }
    public IdentityKeep IdentityKeep { get; }
    public IReadOnlyList<CleanTarget> CleanTargets { get; }
    public Cleaner Cleaner { get; }
    public HostsBlockFile HostsBlock { get; }
    public CookieRuleEngine CookieRules { get; }
    public LicenseService LicenseService { get; }
    public FileAlertStore AlertStore { get; }
    public IDefenderStatusProvider DefenderStatusProvider { get; }

    /// <summary>
    /// This field initializer runs before the constructor body, so the roots reflect the folders
    /// that exist at construction time.
    /// </summary>
    public IReadOnlyList<string> DefaultDedupeRoots { get; } = BuildDefaultDedupeRoots();

    /// <summary>
    /// Stays Free until the constructor loads the license file; the gate below also starts at the
    /// Free tier.
    /// </summary>
    public LicenseState LicenseState { get; private set; } = LicenseState.Free;
    public FeatureGate Gate { get; private set; } = new(LicenseTier.Free);

    public event EventHandler? LicenseChanged;

    public AppComposition()
    {
        QuarantineDirectory = Path.Combine(VaultRoot, "Quarantine");
        HoldingRoot = Path.Combine(VaultRoot, "Holding");
        LicenseFilePath = Path.Combine(VaultRoot, "license.json");
        // Only the path is composed here; of the folders involved, only the vault root, Quarantine
        // and Holding are created below.
        AlertLogPath = Path.Combine(VaultRoot, "Logs", AlertChannels.DefaultLogFileName);
        SignaturesPath = Path.Combine(VaultRoot, "signatures.json");
        Directory.CreateDirectory(VaultRoot);
        Directory.CreateDirectory(QuarantineDirectory);
        Directory.CreateDirectory(HoldingRoot);

        // The master key is fetched right away, before the quarantine service that is handed this
        // vault is built.
        Vault = new VaultService(new DpapiKeyProtector(), Path.Combine(VaultRoot, ".masterkey"));
        Vault.GetMasterKey();

        Signatures = LoadSignaturesOrDefault(SignaturesPath);
        ScanEngine = new ScanEngine(Signatures, new WinTrustAuthenticodeChecker());
        Quarantine = new QuarantineService(Vault, QuarantineDirectory);

        IdentityKeep = IdentityKeep.CreateDefault();
        CleanTargets = DefaultCleanTargets();
        Cleaner = new Cleaner(IdentityKeep, HoldingRoot, CleanTargets);

        HostsBlock = new HostsBlockFile(WindowsPaths.HostsFile);
        // The blocklist copy compares domains ignoring case, so a mixed-case domain still matches
        // its entry.
        CookieRules = new CookieRuleEngine(IdentityKeep, new HashSet<string>(
            BuiltinBlocklist.Domains, StringComparer.OrdinalIgnoreCase));

        // The license must be loaded before BuildGatedServices, which builds the gate from
        // LicenseState.
        LicenseService = new LicenseService(LicenseKeyProvider.ProductionPublicKeyPem);
        LicenseState = LicenseService.Load(LicenseFilePath);
        AlertStore = new FileAlertStore(AlertLogPath);
        DefenderStatusProvider = new WindowsDefenderStatusProvider();

        BuildGatedServices();
        // Started after BuildGatedServices, so RansomwareGuard is already set when the first tick
        // fires ten seconds later; ticks run on thread-pool threads.
        _guardTimer = new System.Threading.Timer(_ => PollRansomwareGuard(), null, GuardPollInterval, GuardPollInterval);
    }

    /// <summary>
    /// These hold null until BuildGatedServices runs inside the constructor, and every license
    /// reload replaces all of them with new instances.
    /// </summary>
    public DedupeRemover DedupeRemover { get; private set; } = null!;
    public TrackerBlockService TrackerBlock { get; private set; } = null!;
    public RepairService Repair { get; private set; } = null!;
    public UpdateCenterService UpdateCenter { get; private set; } = null!;
    public DriverUpdateService DriverUpdates { get; private set; } = null!;
    public VpnWizardService Vpn { get; private set; } = null!;
    public RansomwareGuard RansomwareGuard { get; private set; } = null!;

    private static readonly TimeSpan GuardPollInterval = TimeSpan.FromSeconds(10);
    private readonly System.Threading.Timer _guardTimer;
    /// <summary>
    /// Serializes polls, so a slow poll and the next tick, which fires every ten seconds
    /// regardless, never run PollOnce at the same time.
    /// </summary>
    private readonly object _guardPollLock = new();

    /// <summary>
    /// Loads the saved activation and rebuilds the gate and every gated service
    /// — called whenever a new key is pasted, so no restart is needed.
    /// </summary>
    public LicenseState ReloadLicense(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        LicenseState = LicenseService.Load(path);
        BuildGatedServices();
        // Raised only after the rebuild, so handlers already see the new Gate and the rebuilt
        // services.
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return LicenseState;
    }

    private void BuildGatedServices()
    {
        // Every service below receives this new gate; instances built earlier still hold the gate
        // they were given.
        Gate = new FeatureGate(LicenseState);
        DedupeRemover = new DedupeRemover(HoldingRoot, Gate);
        TrackerBlock = new TrackerBlockService(new HttpClientFetcher(), Gate);
        Repair = new RepairService(new WindowsRepairRunner(), Gate);
        UpdateCenter = new UpdateCenterService(new RegistryAppInventory(), new WingetUpdateSource(), Gate);
        DriverUpdates = new DriverUpdateService(
            new WuaDriverCatalog(), new PnpDeviceProvider(), new SystemRestorePointService(),
            new WuaDriverInstaller(), Gate);
        Vpn = new VpnWizardService(
            new WindowsFirewallRuleApplier(), new WindowsDnsSettingsApplier(),
            new WireGuardClientDetector(), Gate);
        // Built last among the gated services because it reads Gate and AlertStore.
        RansomwareGuard = BuildRansomwareGuard();
    }

    /// <summary>
    /// Watches the user's Documents, Downloads and Desktop folders that exist; canaries only where
    /// the gate enables the full guard. Every alert lands in the alert log the dashboard reads.
    /// </summary>
    private RansomwareGuard BuildRansomwareGuard()
    {
        // GetFolderPath returns an empty string for an unavailable folder, so empty and missing
        // folders are dropped; Distinct removes paths that are equal ignoring case.
        var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                DownloadsFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            }
            .Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var guard = new RansomwareGuard(folders, gate: Gate);
        // Canaries are planted before CaptureBaseline is called, so they already exist when the
        // baseline is taken.
        if (Gate.IsEnabled(Feature.FullRansomwareGuard)) guard.PlantCanaries();
        guard.CaptureBaseline();
        // Each alert becomes a record with the alert's time, the enum name as its kind, a fixed
        // source label and the alert message.
        guard.AlertRaised += (_, alert) => AlertStore.Append(
            new AlertRecord(alert.Time, alert.Kind.ToString(), "Ransomware guard", alert.Message));
        return guard;
    }

    private void PollRansomwareGuard()
    {
        lock (_guardPollLock)
        {
            try
            {
                RansomwareGuard.PollOnce();
            }
            catch
            {
                // A failed poll must not end the program; the next tick polls again.
            }
        }
    }

    private static SignatureSet LoadSignaturesOrDefault(string path)
    {
        try
        {
            // A missing file skips loading and falls through to the defaults, exactly like a load
            // that throws.
            if (File.Exists(path)) return SignatureSet.Load(path);
        }
        catch
        {
            // A corrupt signature file must not stop startup — fall back to defaults.
        }
        return SignatureSet.CreateDefault();
    }

    /// <summary>
    /// Cleanable locations only — never pictures or documents, never anything
    /// under %APPDATA%\Microsoft.
    /// </summary>
    public static IReadOnlyList<CleanTarget> DefaultCleanTargets()
    {
        // Most targets sit under the local application data folder, for example
        // local\Microsoft\Windows\INetCache.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Downloads is the only target marked Installer; all the others are temp or cache folders.
        return new List<CleanTarget>
        {
            new(Path.GetTempPath(), CleanTargetKind.Temp),
            new(Path.Combine(local, "Temp"), CleanTargetKind.Temp),
            new(Path.Combine(local, "Microsoft", "Windows", "INetCache"), CleanTargetKind.Cache),
            new(Path.Combine(local, "Microsoft", "Windows", "Explorer"), CleanTargetKind.Cache),
            new(Path.Combine(local, "CrashDumps"), CleanTargetKind.Cache),
            new(DownloadsFolder, CleanTargetKind.Installer),
        };
    }

    private static IReadOnlyList<string> BuildDefaultDedupeRoots()
    {
        var roots = new List<string>();
        AddIfExists(DownloadsFolder);
        AddIfExists(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        AddIfExists(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddIfExists(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        return roots;

        void AddIfExists(string? path)
        {
            // Skips empty or missing paths and any path already added ignoring case, so the
            // first-seen order is kept: Downloads, Desktop, Documents, Pictures.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && !roots.Contains(path, StringComparer.OrdinalIgnoreCase))
                roots.Add(path);
        }
    }
}
