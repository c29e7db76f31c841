/*
 * Lists the tiebreak criteria and two ways of counting unplayed games when tiebreaks are computed.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// Values follow declaration order from 0, so inserting a member shifts every later member's value.
/// </summary>
public enum TiebreakerType
{
    BuchholzFull,
    BuchholzCut1,
    BuchholzCut2,
    SonnebornBerger,
    DirectEncounter,
    NumberOfWins,
    Berger,
    Cumulative,
    AverageOpponent,
    PerformanceRating,
    MedianBuchholz,
    DoubleBuchholz,
    Koya,
    GamesWonOtb,
    BlackGamesPlayed,
    BlackGamesWon,
    RoundsElectedToPlay,
    AverageOpponentBuchholz,
    ForeBuchholz,
    PerfectPerformance,
    AveragePerformanceOfOpponents,
    AveragePerfectPerformanceOfOpponents,
    FideWins,
    StandardPoints,
    TournamentPairingNumber
}

public enum TiebreakUnplayedMode
{
    Fide2024,
    VirtualOpponentPre2024
}
