/*
 * Names each feature that licensing can gate, from tracker-list updates to breach checks.
 */
namespace SelveFen.Core.Licensing;

public enum Feature
{
    TrackerListAutoUpdate,
    DeepCleanScheduling,
    DedupeRemoval,
    RestoreCenter,
    FullRansomwareGuard,
    CustomWatchFolders,
    VpnWizard,
    RepairModule,
    AppUpdater,
    DriverUpdater,
    SecureShredder,
    BreachCheck,
}
