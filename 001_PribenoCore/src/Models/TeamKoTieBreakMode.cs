/*
 * Explicit values fix each tie mode's number; BerlinerWertung, 0, is the default.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Handler bei Gleichstand in einem Mannschafts-KO-Match.
/// </summary>
public enum TeamKoTieBreakMode
{
    BerlinerWertung = 0,

    TopBoardStichkampf = 1,

    FullMatchStichkampf = 2
}
