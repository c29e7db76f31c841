/*
 * Names a player data source: DSB, FIDE, or both.
 */
namespace Pribeno.Core.Services;

public enum PlayerSource { Dsb, Fide, Both }
