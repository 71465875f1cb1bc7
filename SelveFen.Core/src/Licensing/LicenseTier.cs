/*
 * Names the license tiers: Free, Pro and Total.
 */
namespace SelveFen.Core.Licensing;

public enum LicenseTier { Free, Pro, Total }
