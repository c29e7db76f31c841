/*
 * Explicit values fix each scoring mode; MatchPoints, 0, is the default.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Welches Wertungssystem fuer ein Mannschaftsmatch aktiv ist.
/// </summary>
public enum TeamScoringMode
{
    MatchPoints = 0,

    BerlinerWertung = 1
}
