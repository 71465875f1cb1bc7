/*
 * Names the three signals a ransomware alert can carry.
 */
namespace SelveFen.Core.Ransom;

public enum RansomwareAlertKind
{
    FileCountCollapse,
    ExtensionSurge,
    CanaryTampered,
}
