/*
 * Translates a tie-break descriptor (its acronym plus cut, median, forfeit, fore-Buchholz and Koya
 * limit options) into a TiebreakerType, and reads the matching value from a TournamentPlayer.
 * ToTiebreakerType returns null when the acronym is unknown or when its options fit none of the
 * program's kinds. GetValue then supplies the number that is compared for that kind when players
 * are ranked. A caller should resolve the kind first and skip the tie-break whenever the result is
 * null.
 */
using Pribeno.Core.Models;

namespace Pribeno.Core.Fide;

public static class TieBreakMapping
{
    /// <summary>
    /// Each acronym is checked in turn against a string from fc.gt, and the first match wins.
    /// Options that a kind cannot express give null. For example, a descriptor with Cut 1 gives
    /// null for any acronym that accepts only Cut 0 and Median 0.
    /// </summary>
    public static TiebreakerType? ToTiebreakerType(TieBreakDescriptor d) => d.Acronym switch
    {
        var a when a == fc.gt.dc() => null,
        var a when a == fc.gt.dS() => d.Median >= 1 ? TiebreakerType.MedianBuchholz
                 : d.Cut switch { 0 => d.ForeBuchholz ? TiebreakerType.ForeBuchholz : TiebreakerType.BuchholzFull,
                                  1 => TiebreakerType.BuchholzCut1, 2 => TiebreakerType.BuchholzCut2, _ => null },
        var a when a == fc.gt.ds() => (d.Cut != 0 || d.Median != 0) ? null : TiebreakerType.ForeBuchholz,
        var a when a == fc.gt.dT() => (d.Cut != 0 || d.Median != 0) ? null : TiebreakerType.SonnebornBerger,
        var a when a == fc.gt.dt() => d.ForfeitsAsPlayed ? TiebreakerType.DirectEncounterForfeitsIncluded : TiebreakerType.DirectEncounter,
        var a when a == fc.gt.dm() => TiebreakerType.FideWins,
        var a when a == fc.gt.dN() => TiebreakerType.GamesWonOtb,
        var a when a == fc.gt.dO() => TiebreakerType.BlackGamesPlayed,
        var a when a == fc.gt.@do() => TiebreakerType.BlackGamesWon,
        var a when a == fc.gt.dU() => TiebreakerType.Cumulative,
        var a when a == fc.gt.dP() => TiebreakerType.RoundsElectedToPlay,
        var a when a == fc.gt.dQ() => (d.Cut != 0 || d.Median != 0) ? null : d.ForeBuchholz ? TiebreakerType.AverageOpponentForeBuchholz : TiebreakerType.AverageOpponentBuchholz,
        var a when a == fc.gt.du() => (d.KoyaLimitDelta ?? 0) switch { 0 => TiebreakerType.Koya, 1 => TiebreakerType.KoyaL1, 2 => TiebreakerType.KoyaL2,
                                            -1 => TiebreakerType.KoyaLM1, -2 => TiebreakerType.KoyaLM2, _ => null },
        var a when a == fc.gt.dq() => (d.Cut != 0 || d.Median != 0) ? null : TiebreakerType.AverageOpponent,
        var a when a == fc.gt.dR() => TiebreakerType.PerformanceRating,
        var a when a == fc.gt.dp() => TiebreakerType.PerfectPerformance,
        var a when a == fc.gt.dV() => TiebreakerType.AveragePerformanceOfOpponents,
        var a when a == fc.gt.dv() => TiebreakerType.AveragePerfectPerformanceOfOpponents,
        var a when a == fc.gt.dr() => TiebreakerType.StandardPoints,
        var a when a == fc.gt.dn() => TiebreakerType.TournamentPairingNumber,
        _ => null,
    };

    /// <summary>
    /// Every value is read from a field already computed on the player, and nothing is calculated
    /// here. Berger reads the same field as SonnebornBerger. Kinds without a case return 0.0, so
    /// all players tie on them.
    /// </summary>
    public static double GetValue(TournamentPlayer p, TiebreakerType type) => type switch
    {
        TiebreakerType.BuchholzFull => p.BuchholzFull,
        TiebreakerType.BuchholzCut1 => p.BuchholzCut1,
        TiebreakerType.BuchholzCut2 => p.BuchholzCut2,
        TiebreakerType.MedianBuchholz => p.MedianBuchholz,
        TiebreakerType.DoubleBuchholz => p.DoubleBuchholz,
        TiebreakerType.SonnebornBerger => p.SonnebornBerger,
        TiebreakerType.Berger => p.SonnebornBerger,
        TiebreakerType.DirectEncounter => p.DirectEncounterScore,
        TiebreakerType.NumberOfWins => p.Wins,
        TiebreakerType.Cumulative => p.Cumulative,
        TiebreakerType.AverageOpponent => p.AverageOpponentRating,
        TiebreakerType.PerformanceRating => p.PerformanceRating,
        TiebreakerType.Koya => p.Koya,
        TiebreakerType.FideWins => p.FideWins,
        TiebreakerType.GamesWonOtb => p.GamesWonOtb,
        TiebreakerType.BlackGamesPlayed => p.BlackGamesPlayed,
        TiebreakerType.BlackGamesWon => p.BlackGamesWon,
        TiebreakerType.RoundsElectedToPlay => p.RoundsElectedToPlay,
        TiebreakerType.AverageOpponentBuchholz => p.AverageOpponentBuchholz,
        TiebreakerType.ForeBuchholz => p.ForeBuchholz,
        TiebreakerType.PerfectPerformance => p.PerfectPerformance,
        TiebreakerType.AveragePerformanceOfOpponents => p.AveragePerformanceOfOpponents,
        TiebreakerType.AveragePerfectPerformanceOfOpponents => p.AveragePerfectPerformanceOfOpponents,
        TiebreakerType.StandardPoints => p.StandardPoints,
        TiebreakerType.AverageOpponentForeBuchholz => p.AverageOpponentForeBuchholz,
        TiebreakerType.DirectEncounterForfeitsIncluded => p.DirectEncounterForfeitsScore,
        TiebreakerType.KoyaL1 => p.KoyaL1,
        TiebreakerType.KoyaL2 => p.KoyaL2,
        TiebreakerType.KoyaLM1 => p.KoyaLM1,
        TiebreakerType.KoyaLM2 => p.KoyaLM2,
        TiebreakerType.TournamentPairingNumber => -p.StartingRank,
        _ => 0.0
    };
}
