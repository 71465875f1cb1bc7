/*
 * Gives the two outcomes of a cookie decision: allow or block.
 */
namespace SelveFen.Core.Privacy;

public enum CookieDecision { Allow, Block }
