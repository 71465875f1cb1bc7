/*
 * Names the kinds of clean target: temp, cache and installer files.
 */
namespace SelveFen.Core.Cleaning;

public enum CleanTargetKind { Temp, Cache, Installer }
