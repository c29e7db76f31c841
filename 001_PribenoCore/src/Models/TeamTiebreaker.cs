/*
 * None is -1, so an unset field or default(TeamTiebreaker) holds BoardPoints, not None.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Sekundaere Trennung bei Gleichstand in der Mannschaftswertung.
/// </summary>
public enum TeamTiebreaker
{
    /// <summary>Keine Sekundaertrennung.</summary>
    None = -1,

    BoardPoints = 0,

    BerlinerWertung = 1
}
