/*
 * Turns the locally stored tournament into one TournamentSnapshotDto for the sync protocol. Build
 * loads the tournament with its rounds and pairings, its tournament players with their player
 * records and, for team tournaments, its teams and team match records. It maps each of these to
 * DTOs in a fixed order through the public To*Dto helpers and BuildStandings. The same filtered
 * tiebreaker list feeds both the header labels and each standing's values, so header i labels
 * TiebreakValues[i]. Mode and pairing method go out as lowercase wire strings, and tiebreaker
 * headers as localized text.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pribeno.Core.Models;
using Pribeno.Core.Services;
using Pribeno.Data;
using Pribeno.Sync.Protocol;
using Pribeno.WPF.Localization;

namespace Pribeno.WPF.Services.Sync;

/// <summary>
/// Builds the JSON-ready TournamentSnapshotDto from the local database.
/// </summary>
internal static class SnapshotBuilder
{
    /// <summary>
    /// The tournament row is taken with First() over the whole Tournaments set, with no filter;
    /// tournamentUid is used only as the Uid of the returned DTO, and an empty table makes First()
    /// throw InvalidOperationException.
    /// </summary>
    public static TournamentSnapshotDto Build(AppDbContext db, string tournamentUid)
    {
        var t = db.Tournaments
            .Include(x => x.Rounds)
              .ThenInclude(r => r.Pairings)
            .First();

        // Player is included because each PlayerDto reads name, title, club and ratings from the
        // linked Player record.
        var tps = db.TournamentPlayers
            .Include(tp => tp.Player)
            .Where(tp => tp.TournamentId == t.Id)
            .ToList();

        // Rating falls back in order RatingAtStart, DwzRating, FideRating, else null; for example
        // RatingAtStart null with DwzRating 1850 and FideRating 1900 gives 1850.
        var players = tps
            .OrderBy(tp => tp.StartingRank)
            .Select(tp => new PlayerDto(
                TournamentPlayerId: tp.Id,
                StartingRank: tp.StartingRank,
                FirstName: tp.Player.FirstName,
                LastName: tp.Player.LastName,
                Title: tp.Player.Title,
                Club: tp.Player.Club,
                Rating: tp.RatingAtStart ?? tp.Player.DwzRating ?? tp.Player.FideRating,
                Points: tp.Points,
                IsWithdrawn: tp.IsWithdrawn,
                IsAbsent: tp.IsAbsent))
            .ToList();

        // Rounds are sorted by number and pairings by board, so the wire order does not depend on
        // the order the database returns.
        var rounds = t.Rounds
            .OrderBy(r => r.RoundNumber)
            .Select(r => new RoundDto(
                RoundNumber: r.RoundNumber,
                Pairings: r.Pairings
                    .OrderBy(p => p.BoardNumber)
                    .Select(ToPairingDto)
                    .ToList()))
            .ToList();

        // A null tiebreaker list becomes empty, and CutLeast is removed; because this list is also
        // passed to BuildStandings, CutLeast gets neither a header nor a value column.
        var headers = (t.Tiebreakers ?? [])
            .Where(tb => tb != TiebreakerType.CutLeast)
            .ToList();

        var standings = BuildStandings(t, tps, headers);

        // Both lists stay null, not empty, when the tournament is not a team tournament.
        List<TeamDto>? teams = null;
        List<TeamMatchDto>? teamMatches = null;
        if (t.IsTeamTournament)
        {
            // AsEnumerable moves evaluation into memory before Select, so ToTeamDto runs on loaded
            // entities with their included Members instead of going into the SQL query.
            teams = db.Teams
                .Include(x => x.Members)
                .Where(x => x.TournamentId == t.Id)
                .OrderBy(x => x.StartingRank)
                .AsEnumerable()
                .Select(ToTeamDto)
                .ToList();

            // ToTeamMatchDto deserializes JSON, so it also runs in memory after AsEnumerable;
            // matches are ordered by round, then by match number.
            teamMatches = db.TeamMatchRecords
                .Where(m => m.TournamentId == t.Id)
                .OrderBy(m => m.RoundNumber).ThenBy(m => m.MatchNumber)
                .AsEnumerable()
                .Select(ToTeamMatchDto)
                .ToList();
        }

        // TiebreakerHeaders maps the filtered list through TiebreakLabel in the same order used
        // for the standings values.
        var tournament = new TournamentDto(
            Uid: tournamentUid,
            Name: t.Name,
            Date: t.Location,
            Mode: ModeWire(t.Mode),
            IsTeamTournament: t.IsTeamTournament,
            TeamBoardCount: t.TeamBoardCount,
            PairingMethod: PairingMethodWire(t.PairingMethod),
            CurrentRound: t.CurrentRound,
            TotalRounds: t.TotalRounds,
            IsFinished: t.IsFinished,
            TiebreakerHeaders: headers.Select(TiebreakLabel).ToList(),
            BracketSize: t.BracketSize,
            KoTieBreakEnabled: t.KoTieBreakEnabled,
            KoMaxTieBreaks: t.KoMaxTieBreaks);

        return new TournamentSnapshotDto(tournament, players, rounds, standings, teams, teamMatches);
    }

    /// <summary>
    /// The stored result goes through GameResultCodec.ToWire, so the DTO carries the wire form and
    /// not the enum value.
    /// </summary>
    public static PairingDto ToPairingDto(Pairing p) => new(
        PairingId: p.Id,
        BoardNumber: p.BoardNumber,
        WhitePlayerId: p.WhitePlayerId,
        BlackPlayerId: p.BlackPlayerId,
        Result: GameResultCodec.ToWire(p.Result),
        TieBreakCount: p.TieBreakCount);

    /// <summary>
    /// Members are sent as tournament player id plus board order, sorted by BoardOrder.
    /// </summary>
    public static TeamDto ToTeamDto(Team team) => new(
        TeamId: team.Id,
        Name: team.Name,
        Club: team.Club,
        StartingRank: team.StartingRank,
        MatchPoints: team.MatchPoints,
        BoardPoints: team.BoardPoints,
        BerlinerPoints: team.BerlinerPoints,
        IsEliminated: team.IsEliminated,
        EliminatedInRound: team.EliminatedInRound,
        BracketPosition: team.BracketPosition,
        Members: team.Members
            .OrderBy(m => m.BoardOrder)
            .Select(m => new TeamMemberDto(m.TournamentPlayerId, m.BoardOrder))
            .ToList());

    public static TeamMatchDto ToTeamMatchDto(TeamMatchRecord m)
    {
        // A JSON literal null yields an empty board list through the ?? fallback; malformed JSON
        // makes JsonSerializer throw JsonException, which escapes Build.
        var boards = JsonSerializer.Deserialize<List<BoardResultEntry>>(m.BoardResultsJson) ?? [];
        return new TeamMatchDto(
            MatchId: m.Id,
            RoundNumber: m.RoundNumber,
            MatchNumber: m.MatchNumber,
            HomeTeamId: m.HomeTeamId,
            AwayTeamId: m.AwayTeamId,
            HomeMatchPoints: m.HomeMatchPoints,
            AwayMatchPoints: m.AwayMatchPoints,
            HomeBoardPoints: m.HomeBoardPoints,
            AwayBoardPoints: m.AwayBoardPoints,
            HomeBerlinerPoints: m.HomeBerlinerPoints,
            AwayBerlinerPoints: m.AwayBerlinerPoints,
            IsComplete: m.IsComplete,
            MatchType: m.MatchType,
            KoTieBreakCount: m.KoTieBreakCount,
            HomeTeamAdvanced: m.HomeTeamAdvanced,
            Boards: boards.OrderBy(b => b.Board)
                .Select(b => new TeamBoardDto(
                    BoardNumber: b.Board,
                    WhiteTpId: b.WhiteTpId,
                    BlackTpId: b.BlackTpId,
                    HomeIsWhite: b.HomeIsWhite,
                    Result: GameResultCodec.ToWire((GameResult)b.Result),
                    WhiteName: b.WhiteName,
                    BlackName: b.BlackName))
                .ToList());
    }

    /// <summary>
    /// Rank is the position in the order GetStandings returns plus one, so players who are tied
    /// still get distinct ranks; the third entry gets Rank 3. Each TiebreakValues entry is computed
    /// per tiebreaker type in list order.
    /// </summary>
    public static List<StandingDto> BuildStandings(
        Tournament t,
        List<TournamentPlayer> players,
        List<TiebreakerType> tiebreakers)
    {
        var ts = new TournamentService();
        var ordered = ts.GetStandings(t, players);
        return ordered.Select((tp, i) => new StandingDto(
            Rank: i + 1,
            TournamentPlayerId: tp.Id,
            Points: tp.Points,
            TiebreakValues: tiebreakers.Select(tb => TournamentService.GetTiebreakerValue(tp, tb)).ToList()))
            .ToList();
    }

    /// <summary>
    /// Every mode other than RoundRobin and Knockout maps to "swiss".
    /// </summary>
    private static string ModeWire(TournamentMode mode) => mode switch
    {
        TournamentMode.RoundRobin => "round_robin",
        TournamentMode.Knockout => "knockout",
        _ => "swiss",
    };

    /// <summary>
    /// Any method not listed here maps to "dutch".
    /// </summary>
    private static string PairingMethodWire(PairingMethod method) => method switch
    {
        PairingMethod.Random => "random",
        PairingMethod.Serpentine => "serpentine",
        PairingMethod.Manual => "manual",
        PairingMethod.Burstein => "burstein",
        _ => "dutch",
    };

    /// <summary>
    /// SonnebornBergerOld shares the SonnebornBerger label; tiebreaker types without a case use
    /// their enum name.
    /// </summary>
    private static string TiebreakLabel(TiebreakerType tb) => tb switch
    {
        TiebreakerType.Buchholz => LocalizationManager.T("TSet_Tb_BuchholzFull"),
        TiebreakerType.BuchholzCut1 => LocalizationManager.T("TSet_Tb_BuchholzCut1"),
        TiebreakerType.BuchholzCut2 => LocalizationManager.T("TSet_Tb_BuchholzCut2"),
        TiebreakerType.MedianBuchholz => LocalizationManager.T("TSet_Tb_MedianBuchholz"),
        TiebreakerType.DoubleBuchholz => LocalizationManager.T("TSet_Tb_DoubleBuchholz"),
        TiebreakerType.SonnebornBerger => LocalizationManager.T("TSet_Tb_SonnebornBerger"),
        TiebreakerType.SonnebornBergerOld => LocalizationManager.T("TSet_Tb_SonnebornBerger"),
        TiebreakerType.Koya => LocalizationManager.T("TSet_Tb_Koya"),
        TiebreakerType.Wins => LocalizationManager.T("TSet_Tb_Wins"),
        _ => tb.ToString(),
    };
}
