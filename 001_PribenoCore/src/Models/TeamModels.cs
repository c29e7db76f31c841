/*
 * Declares enums for team tournaments, covering match scoring, knockout tie handling, tiebreakers
 * and colour assignment per board.
 */
namespace Pribeno.Core.Models;

public enum TeamScoringMode
{
    MatchPoints,
    BerlinerWertung
}

public enum TeamKoTieBreakMode
{
    BerlinerWertung,
    TopBoardStichkampf,
    FullMatchStichkampf
}

public enum TeamTiebreaker
{
    /// <summary>
    /// None is set to -1 so BoardPoints keeps the value 0 and BerlinerWertung the value 1.
    /// </summary>
    None = -1,
    BoardPoints,
    BerlinerWertung
}

public enum TeamColorScheme
{
    HomeWhiteOnBoard1,   
    
    AlternatePerRound,   
    
    AwayWhiteOnBoard1    
}
