/*
 * Chooses how unplayed games are handled; Fide2024, value 0, is the default.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Wie nicht gespielte Partien bei der Tiebreak-Berechnung behandelt werden.
/// </summary>
public enum TiebreakUnplayedMode
{
    Fide2024 = 0,

    VirtualOpponentPre2024 = 1
}
