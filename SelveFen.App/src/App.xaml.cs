/*
 * Starts the desktop shell and builds every service it needs in one place. OnStartup tries to
 * construct AppComposition and, if anything throws, still opens the window with a null composition
 * and the error text. AppComposition derives all data paths from one vault root, creates the
 * folders, then builds the services in dependency order: vault, signatures and scan engine,
 * quarantine, cleaner, privacy rules, license, alerts. License state decides the tier of a
 * FeatureGate, and every gated service is rebuilt around a new gate whenever ReloadLicense runs,
 * after which LicenseChanged tells listeners such as the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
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

namespace SelveFen.App
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppComposition? composition = null;
            string? compositionError = null;
            // Any exception from construction, including folder creation or master-key access,
            // becomes a message instead of ending startup, so the user sees why services are
            // missing.
            try
            {
                composition = new AppComposition();
            }
            catch (Exception ex)
            {
                compositionError = ex.Message;
            }
            var window = new MainWindow(composition, compositionError);
            MainWindow = window;
            window.Show();
        }
    }

    /// <summary>
    /// Composition root: builds the core services from the platform adapters. This is the only place
    /// concrete Windows/Core types are wired together.
    /// </summary>
    public sealed class AppComposition
    {
        /// <summary>
        /// An inline PEM public key. LicenseService verifies every Load, both here in the
        /// constructor and in ReloadLicense, with LicenseKeyProvider.ProductionPublicKeyPem instead.
        /// </summary>
        private const string PublicKey =
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0q1NJH4DWIhqlofpGQtQLsMolHH8\nfaRV/Elds1nlyIyiergB0ibTDwtnusPmRM4rOJjwjO4DK5h31n/fELjxIQ==\n-----END PUBLIC KEY-----";

        public AppComposition()
        {
            // Every stored file and folder is placed under VaultRoot, so changing it moves
            // quarantine, holding, license, logs and signatures together.
            VaultRoot = WindowsPaths.VaultRoot;
            QuarantineDirectory = Path.Combine(VaultRoot, "Quarantine");
            HoldingRoot = Path.Combine(VaultRoot, "Holding");
            LicenseFilePath = Path.Combine(VaultRoot, "license.json");
            AlertLogPath = Path.Combine(VaultRoot, "Logs", AlertChannels.DefaultLogFileName);
            SignaturesPath = Path.Combine(VaultRoot, "signatures.json");

            // Only these three folders are created here; the services built below are given paths
            // inside them.
            Directory.CreateDirectory(VaultRoot);
            Directory.CreateDirectory(QuarantineDirectory);
            Directory.CreateDirectory(HoldingRoot);

            Vault = new VaultService(new DpapiKeyProtector(), Path.Combine(VaultRoot, ".masterkey"));
            // The key is requested eagerly and the result discarded; if this throws, the
            // constructor fails and OnStartup reports the message rather than a later screen
            // failing.
            Vault.GetMasterKey();

            // Signatures must exist before the scan engine, which takes them at construction.
            Signatures = LoadSignaturesOrDefault(SignaturesPath);
            ScanEngine = new ScanEngine(Signatures, new WinTrustAuthenticodeChecker());
            Quarantine = new QuarantineService(Vault, QuarantineDirectory);

            // One IdentityKeep instance is shared by the cleaner and the cookie rules, so both
            // consult the same data.
            IdentityKeep = IdentityKeep.CreateDefault();
            CleanTargets = DefaultCleanTargets();
            Cleaner = new Cleaner(IdentityKeep, HoldingRoot, CleanTargets);

            HostsBlock = new HostsBlockFile(WindowsPaths.HostsFile);
            // The blocklist set ignores case, so "Example.com" and "example.com" count as one
            // domain.
            CookieRules = new CookieRuleEngine(IdentityKeep, new HashSet<string>(BuiltinBlocklist.Domains, StringComparer.OrdinalIgnoreCase));

            LicenseService = new LicenseService(LicenseKeyProvider.ProductionPublicKeyPem);
            // The license must be loaded before BuildGatedServices runs, because the gate is built
            // from LicenseState; the other way round, the services would be gated at the Free
            // default.
            LicenseState = LicenseService.Load(LicenseFilePath);

            AlertStore = new FileAlertStore(AlertLogPath);
            DefenderStatusProvider = new WindowsDefenderStatusProvider();

            BuildGatedServices();
            // One timer for the app's lifetime; each tick polls whichever guard is current.
            _guardTimer = new System.Threading.Timer(_ => PollRansomwareGuard(), null, GuardPollInterval, GuardPollInterval);
        }

        public string VaultRoot { get; }
        public string QuarantineDirectory { get; }
        public string HoldingRoot { get; }
        public string LicenseFilePath { get; }
        public string AlertLogPath { get; }
        public string SignaturesPath { get; }

        /// <summary>Folders the license screen offers to auto-discover a dropped license in, in priority order.</summary>
        public IReadOnlyList<string> LicenseSearchFolders { get; } = new[]
        {
            DownloadsFolder,
            DesktopFolder,
        };

        /// <summary>Default root(s) for the dedupe scanner: the user's Downloads, Desktop, Documents and Pictures.</summary>
        public IReadOnlyList<string> DefaultDedupeRoots { get; } = BuildDefaultDedupeRoots();

        public static string DownloadsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public static string DesktopFolder =>
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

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
        /// The Free default is replaced in the constructor by the loaded state.
        /// </summary>
        public LicenseState LicenseState { get; private set; } = LicenseState.Free;

        // Feature-gated services are rebuilt whenever the license changes, so UI availability and the core's own
        // gate checks agree at any instant.

        public FeatureGate Gate { get; private set; } = new FeatureGate(LicenseTier.Free);
        /// <summary>
        /// The null! values are placeholders: BuildGatedServices assigns every gated service from
        /// the constructor, so none is null once construction finishes.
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
        private readonly object _guardPollLock = new();

        public event EventHandler? LicenseChanged;

        /// <summary>
        /// Load sits outside the try, so if it throws nothing is rebuilt and the previous state
        /// remains; otherwise the new state, valid or not, replaces the old one.
        /// </summary>
        public LicenseState ReloadLicense(string path)
        {
            ArgumentNullException.ThrowIfNull(path);
            LicenseState = LicenseService.Load(path);
            try
            {
                // Full paths are compared without regard to case, so dropping the stored
                // license.json itself skips a copy onto itself; only a valid license from
                // elsewhere is copied.
                if (LicenseState.IsValid && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(LicenseFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    // Copying into LicenseFilePath means the constructor loads this license on the
                    // next start; an earlier license there is overwritten.
                    File.Copy(path, LicenseFilePath, overwrite: true);
                }
                return LicenseState;
            }
            finally
            {
                // Runs even if the copy throws: LicenseState already holds the new state, so the
                // gate and services are rebuilt to match before the exception reaches the caller.
                BuildGatedServices();
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each call replaces Gate and all gated services with fresh instances sharing that one new
        /// gate; any object still holding an earlier instance keeps the earlier gate.
        /// </summary>
        private void BuildGatedServices()
        {
            Gate = new FeatureGate(LicenseState);
            DedupeRemover = new DedupeRemover(HoldingRoot, Gate);
            TrackerBlock = new TrackerBlockService(new HttpClientFetcher(), Gate);
            Repair = new RepairService(new WindowsRepairRunner(), Gate);
            UpdateCenter = new UpdateCenterService(new RegistryAppInventory(), new WingetUpdateSource(), Gate);
            DriverUpdates = new DriverUpdateService(
                new WuaDriverCatalog(),
                new PnpDeviceProvider(),
                new SystemRestorePointService(),
                new WuaDriverInstaller(),
                Gate);
            Vpn = new VpnWizardService(
                new WindowsFirewallRuleApplier(),
                new WindowsDnsSettingsApplier(),
                new WireGuardClientDetector(),
                Gate);
            RansomwareGuard = BuildRansomwareGuard();
        }

        /// <summary>
        /// Watches the user's Documents, Downloads and Desktop folders that exist; canaries only
        /// where the gate enables the full guard. Every alert lands in the alert log the dashboard
        /// reads.
        /// </summary>
        private RansomwareGuard BuildRansomwareGuard()
        {
            var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    DownloadsFolder,
                    DesktopFolder,
                }
                .Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var guard = new RansomwareGuard(folders, gate: Gate);
            if (Gate.IsEnabled(Feature.FullRansomwareGuard))
            {
                guard.PlantCanaries();
            }
            guard.CaptureBaseline();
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

        /// <summary>
        /// A missing file, or any exception while reading or parsing it, falls back to the built-in
        /// set.
        /// </summary>
        private static SignatureSet LoadSignaturesOrDefault(string path)
        {
            try
            {
                if (File.Exists(path)) return SignatureSet.Load(path);
            }
            catch
            {
                // Fall through to built-ins — better to scan with the built-in feeds than not at all.
            }
            return SignatureSet.CreateDefault();
        }

        /// <summary>
        /// Returns a new list on each call; the cleaner receives the kind with each folder.
        /// </summary>
        public static IReadOnlyList<CleanTarget> DefaultCleanTargets() => new List<CleanTarget>
        {
            new(Path.GetTempPath(), CleanTargetKind.Temp),
            new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"), CleanTargetKind.Temp),
            new(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Windows", "INetCache"),
                CleanTargetKind.Cache),
            new(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Windows", "Explorer"),
                CleanTargetKind.Cache),
            new(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CrashDumps"),
                CleanTargetKind.Cache),
            new(DownloadsFolder, CleanTargetKind.Installer),
        };

        /// <summary>
        /// Roots keep the order Downloads, Desktop, Documents, Pictures; folders that do not exist
        /// are skipped, unlike LicenseSearchFolders, which are listed without checks.
        /// </summary>
        private static IReadOnlyList<string> BuildDefaultDedupeRoots()
        {
            var roots = new List<string>();
            AddIfExists(DownloadsFolder, roots);
            AddIfExists(DesktopFolder, roots);
            AddIfExists(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), roots);
            AddIfExists(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), roots);
            return roots;
        }

        private static void AddIfExists(string path, List<string> roots)
        {
            // Empty or absent paths are skipped, and a path already present under any casing is
            // not added again, so two special folders resolving to one directory give one root.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && !roots.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(path);
            }
        }
    }
}
