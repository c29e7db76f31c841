/*
 * Lists tiebreak criteria without explicit values, numbered by position from BuchholzFull = 0 to
 * KoyaLM2 = 30, so inserting a member shifts every later number. Berger and SonnebornBerger are
 * separate members.
 */
namespace Pribeno.Core.Models;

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
    TournamentPairingNumber,
    AverageOpponentForeBuchholz,
    DirectEncounterForfeitsIncluded,
    KoyaL1,
    KoyaL2,
    KoyaLM1,
    KoyaLM2
}
